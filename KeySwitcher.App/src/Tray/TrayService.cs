using System.Drawing;
using System.Windows.Forms;
using KeySwitcher.App.Theming;

namespace KeySwitcher.App.Tray;

/// <summary>Значок в трее: меню команд, двойной клик — окно, подсказка — пауза и статус синхронизации.</summary>
public sealed class TrayService : IDisposable
{
    /// <summary>The longest text Windows takes for a notification icon's tooltip.</summary>
    private const int MaxTooltipLength = 127;

    private readonly AppServices _services;
    private readonly ContextMenuStrip _menu = new();
    private readonly NotifyIcon _icon;

    public TrayService(AppServices services, Action showMainWindow, Action showSettings, Action switchProfile,
        Action checkUpdates, Action exitApp)
    {
        _services = services;
        _menu.Items.Add("Открыть KeySwitcher", null, (_, _) => showMainWindow());
        _menu.Items.Add("Настройки…", null, (_, _) => showSettings());
        _menu.Items.Add("Сменить профиль…", null, (_, _) => switchProfile());
        _menu.Items.Add("Проверить обновления", null, (_, _) => checkUpdates());
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add("Выход", null, (_, _) => exitApp());
        _icon = new NotifyIcon
        {
            Icon = SystemIcons.Application,
            Text = "KeySwitcher",
            ContextMenuStrip = _menu,
            Visible = true,
        };
        _icon.DoubleClick += (_, _) => showMainWindow();
        ApplyTheme();
    }

    public void RefreshState()
    {
        var who = _services.IsGuest ? "гость" : _services.Login ?? "вход не выполнен";
        var state = _services.Engine.IsPaused ? "пауза" : "работает";
        var text = $"KeySwitcher ({who}): {state}\nСинхронизация: {_services.Sync.Status.DisplayName}";
        _icon.Text = text.Length > MaxTooltipLength ? text[..MaxTooltipLength] : text;
    }

    public void ShowBalloon(string title, string text, ToolTipIcon icon) =>
        _icon.ShowBalloonTip(5000, title, text, icon);

    public void ApplyTheme()
    {
        // The system renderer paints the menu with its BackColor, so the menu follows the theme.
        _menu.RenderMode = ToolStripRenderMode.System;
        _menu.BackColor = ThemeManager.IsDark ? Color.FromArgb(43, 43, 43) : SystemColors.Menu;
        var fore = ThemeManager.IsDark ? Color.WhiteSmoke : SystemColors.MenuText;
        foreach (ToolStripItem item in _menu.Items)
            item.ForeColor = fore;
    }

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.Dispose();
        _menu.Dispose();
    }
}

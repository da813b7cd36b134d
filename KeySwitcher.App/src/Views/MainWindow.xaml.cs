using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using KeySwitcher.App.Theming;
using KeySwitcher.Core.Logging;
using KeySwitcher.Core.Models;

namespace KeySwitcher.App.Views;

/// <summary>
/// Главное окно: профиль, статус синхронизации, пауза и список правил. Закрытие прячет окно в
/// трей, пока не вызван <see cref="AllowClose"/>.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Shared services for the window; its events are unsubscribed when the window closes.
    /// </summary>
    private readonly AppServices _services;
    private readonly ObservableCollection<Replacement> _rules = new();
    /// <summary>
    /// The file object last drawn in the grid, compared by reference to notice a newer current
    /// file.
    /// </summary>
    private ReplacementsFile? _shown;
    private bool _allowClose;

    public MainWindow(AppServices services)
    {
        InitializeComponent();
        ThemeManager.ApplyChrome(this);
        _services = services;
        Title = "KeySwitcher " + AppServices.VersionDisplay;
        RulesGrid.ItemsSource = _rules;
        // A signed-in profile with an empty display name shows the login instead.
        ProfileText.Text = services.IsGuest
            ? "Гостевой режим (только на этом компьютере)"
            : "Профиль: " + (string.IsNullOrEmpty(services.Profile?.DisplayName) ? services.Login : services.Profile.DisplayName);

        // The current state is drawn once here; later changes arrive through the events subscribed
        // below.
        ShowRules(services.Sync.Current);
        ShowSyncStatus(services.Sync.Status);
        RefreshPauseState();

        services.SyncStatusChanged += OnSyncStatusChanged;
        services.ReplacementsReloaded += OnReplacementsReloaded;
        services.Engine.PausedChanged += OnPausedChanged;
        // Unsubscribing on Closed stops the handlers from keeping this window alive or updating it
        // once it is gone.
        Closed += (_, _) =>
        {
            services.SyncStatusChanged -= OnSyncStatusChanged;
            services.ReplacementsReloaded -= OnReplacementsReloaded;
            services.Engine.PausedChanged -= OnPausedChanged;
        };
    }

    /// <summary>
    /// Must be called before Close for the window really to close; otherwise Close only hides it.
    /// </summary>
    public void AllowClose() => _allowClose = true;

    protected override void OnClosing(CancelEventArgs e)
    {
        // Hiding cancels the close, so Closed does not fire and the event subscriptions stay
        // active.
        if (!_allowClose)
        {
            e.Cancel = true;
            Hide();
        }
        base.OnClosing(e);
    }

    /// <summary>Окно настроек как диалог; у скрытого окна (запуск в трей) — без владельца.</summary>
    public void ShowSettings()
    {
        var settings = new SettingsWindow(_services);
        // WPF refuses an owner window that has never been shown, so a hidden main window leaves
        // the dialog unowned.
        if (IsVisible) settings.Owner = this;
        // Edits made there (Punto import) reach the list through SyncStatusChanged, the pause
        // state through PausedChanged.
        settings.ShowDialog();
    }

    public void SetStatusMessage(string message) => StatusMessageText.Text = message;

    public void RefreshPauseState()
    {
        var paused = _services.Engine.IsPaused;
        PauseText.Text = paused ? "Автозамена на паузе" : "Автозамена включена";
        PauseButton.Content = paused ? "Возобновить" : "Пауза";
    }

    // Events come from sync and engine threads.
    private void OnSyncStatusChanged(SyncStatusInfo status) => Dispatcher.InvokeAsync(() =>
    {
        ShowSyncStatus(status);
        // A local edit from another window (settings, Punto import) changes the list too.
        if (!ReferenceEquals(_shown, _services.Sync.Current)) ShowRules(_services.Sync.Current);
    });

    private void OnReplacementsReloaded(ReplacementsFile file, string reason) => Dispatcher.InvokeAsync(() =>
    {
        ShowRules(file);
        SetStatusMessage(reason);
    });

    private void OnPausedChanged(bool paused) => Dispatcher.InvokeAsync(RefreshPauseState);

    /// <summary>
    /// The message part is added only when present, e.g. "Синхронизация: X — msg (14:05:09)".
    /// </summary>
    private void ShowSyncStatus(SyncStatusInfo status) =>
        SyncStatusText.Text = $"Синхронизация: {status.DisplayName}" +
                              (string.IsNullOrEmpty(status.Message) ? string.Empty : " — " + status.Message) +
                              $" ({status.At:HH:mm:ss})";

    /// <summary>
    /// Always reloads the whole list from the given file and records that file as the one shown.
    /// </summary>
    private void ShowRules(ReplacementsFile file)
    {
        _shown = file;
        _rules.Clear();
        foreach (var rule in file.Replacements)
            _rules.Add(rule);
    }

    /// <summary>
    /// The grid is not changed directly; SaveRules redraws it from the synced file after a
    /// successful save.
    /// </summary>
    private void Add_Click(object sender, RoutedEventArgs e)
    {
        var rule = new Replacement();
        if (new ReplacementDialog(rule, isNew: true) { Owner = this }.ShowDialog() == true)
            SaveRules(_rules.Append(rule), "новое правило");
    }

    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (RulesGrid.SelectedItem is not Replacement selected) return;
        // The dialog edits a copy, so a cancelled edit leaves the list untouched.
        var edited = selected.Clone();
        if (new ReplacementDialog(edited, isNew: false) { Owner = this }.ShowDialog() == true)
            SaveRules(_rules.Select(r => r.Id == selected.Id ? edited : r), "правка правила");
    }

    private void RulesGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e) => Edit_Click(sender, e);

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        var selected = RulesGrid.SelectedItems.Cast<Replacement>().ToList();
        if (selected.Count == 0) return;
        if (Dialogs.Confirm($"Удалить выбранные правила ({selected.Count})?", "KeySwitcher"))
            SaveRules(_rules.Where(r => !selected.Any(s => s.Id == r.Id)), "удаление правил");
    }

    /// <summary>
    /// If saving throws, the grid is left as it was and the error is logged and shown.
    /// </summary>
    private void SaveRules(IEnumerable<Replacement> rules, string reason)
    {
        try
        {
            // ToList is required: the sequences are lazy over _rules, which ShowRules clears right
            // after.
            _services.SaveRules(rules.ToList(), reason);
            ShowRules(_services.Sync.Current);
        }
        catch (Exception ex)
        {
            Log.Error("Не удалось сохранить правила", ex);
            Dialogs.Error("Не удалось сохранить правила:\n" + ex.Message, "KeySwitcher");
        }
    }

    /// <summary>
    /// Labels are not updated here; RefreshPauseState runs when PausedChanged fires.
    /// </summary>
    private void Pause_Click(object sender, RoutedEventArgs e) => _services.Engine.TogglePause();

    private async void SyncNow_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled until the sync ends, so two manual syncs cannot overlap.
        SyncNowButton.IsEnabled = false;
        try
        {
            SetStatusMessage((await _services.Sync.SyncNowAsync()).Message);
        }
        catch (Exception ex)
        {
            Log.Error("Синхронизация не удалась", ex);
            SetStatusMessage("Ошибка синхронизации: " + ex.Message);
        }
        finally
        {
            SyncNowButton.IsEnabled = true;
        }
    }

    private void Settings_Click(object sender, RoutedEventArgs e) => ShowSettings();
}

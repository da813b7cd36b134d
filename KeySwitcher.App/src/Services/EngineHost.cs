using System.Text;
using KeySwitcher.App.Interop;
using KeySwitcher.Core.Engine;
using KeySwitcher.Core.Logging;
using KeySwitcher.Core.Models;
using KeySwitcher.Core.Services;

namespace KeySwitcher.App.Services;

/// <summary>
/// Автозамена при наборе: клавиатурный хук → буфер набранного → движок подстановок → стирание
/// триггера и вставка фразы. Набранный текст никогда не пишется в лог.
/// </summary>
public sealed class EngineHost : IDisposable
{
    private readonly Func<AppSettings> _settings;
    private readonly KeyboardHook _hook = new();
    private readonly TriggerBuffer _buffer = new();
    private readonly ExpansionEngine _engine = new() { AliasProvider = LayoutAliases.GetAliases };
    private readonly InputSender _sender = new();
    private readonly PasswordDetector _passwords;
    private readonly LayoutSwitcher _layoutSwitcher;
    private bool _started;
    private long _lastKeyTick;

    public EngineHost(Func<AppSettings> settings)
    {
        _settings = settings;
        _passwords = new PasswordDetector(settings);
        _layoutSwitcher = new LayoutSwitcher(_sender);
        _hook.KeyDown += OnKeyDown;
    }

    public event Action<bool>? PausedChanged;

    public bool IsPaused { get; private set; }

    /// <summary>Имя пользователя сессии (для лога).</summary>
    public string UserName { get; set; } = string.Empty;

    /// <summary>Последний набранный текст (окно настроек показывает его, лог — никогда).</summary>
    public string RecentTyped => _buffer.Snapshot();

    /// <summary>Installs the hook; must run on the UI thread, whose message loop drives the callback.</summary>
    public void Start()
    {
        if (_started) return;
        _started = _hook.Install();
        if (_started) Log.Info($"Автозамена запущена: {UserName}");
    }

    public void Stop()
    {
        _hook.Uninstall();
        _started = false;
        _buffer.Clear();
    }

    public void TogglePause()
    {
        IsPaused = !IsPaused;
        _buffer.Clear();
        Log.Info(IsPaused ? "Автозамена на паузе" : "Автозамена возобновлена");
        try { PausedChanged?.Invoke(IsPaused); }
        catch (Exception ex) { Log.Error("Ошибка обработчика паузы", ex); }
    }

    public void ReloadRules(IEnumerable<Replacement> rules)
    {
        _engine.Load(rules);
        _buffer.Clear();
    }

    /// <summary>Settings are read live through the delegate; only the buffer starts afresh.</summary>
    public void ApplySettings() => _buffer.Clear();

    public async Task TranslateLayoutAsync()
    {
        try
        {
            Log.Info("Перевод раскладки: " + await _layoutSwitcher.TranslateSelectionAsync().ConfigureAwait(true));
        }
        catch (Exception ex)
        {
            Log.Error("Перевод раскладки не удался", ex);
        }
    }

    /// <summary>Hook callback: must return at once; true swallows the key.</summary>
    private bool OnKeyDown(NativeMethods.KBDLLHOOKSTRUCT data, int message)
    {
        if (!_started || IsPaused) return false;
        var vk = data.vkCode;
        // Shift and Caps Lock only change the next character.
        if (vk is NativeMethods.VK_SHIFT or 0xA0 or 0xA1 or NativeMethods.VK_CAPITAL) return false; // 0xA0/0xA1: left/right Shift

        var settings = _settings();
        var foreground = NativeMethods.GetForegroundWindow();
        if (AppExceptionMatcher.IsExcluded(settings.AppExceptions, ForegroundApp.Describe(foreground))
            || _passwords.IsLikelyPasswordField())
        {
            _buffer.Clear();
            return false;
        }

        var now = Environment.TickCount64;
        if (settings.TimeoutEnabled && now - _lastKeyTick > settings.TimeoutMs) _buffer.Clear();
        _lastKeyTick = now;

        if (IsChordOrNavigation(vk))
        {
            _buffer.Clear();
            return false;
        }
        if (vk == NativeMethods.VK_BACK)
        {
            _buffer.Backspace();
            return false;
        }
        if (!TryGetChar(vk, data.scanCode, foreground, out var ch)) return false;
        // New typing: the next conversion starts from the window's current layout.
        _layoutSwitcher.ResetCycle();

        var terminator = Terminators.NameOf(ch);
        if (terminator != null && settings.Terminators.Contains(terminator, StringComparer.OrdinalIgnoreCase)
            && _engine.TryMatch(_buffer.Snapshot()) is { } match && !_passwords.IsPasswordFieldDeep())
        {
            _buffer.Clear();
            var method = settings.InsertMethod;
            _ = Task.Run(() => Expand(match, method, vk, ch));
            return true;
        }

        _buffer.Append(ch);
        return false;
    }

    private void Expand(ExpansionMatch match, string method, uint vk, char terminator)
    {
        try
        {
            _sender.SendBackspaces(match.TriggerLength);
            var phrase = match.Replacement.Phrase;
            switch (method)
            {
                case "ClipboardCtrlV": _sender.PasteText(phrase); break;
                case "ClipboardShiftInsert": _sender.PasteText(phrase, shiftInsert: true); break;
                default: _sender.SendText(phrase); break;
            }
            _sender.SendTerminator(vk, terminator);
        }
        catch (Exception ex)
        {
            Log.Error("Не удалось вставить фразу", ex);
        }
    }

    private static bool IsChordOrNavigation(uint vk)
    {
        if (vk is NativeMethods.VK_CONTROL or NativeMethods.VK_MENU or NativeMethods.VK_LWIN or NativeMethods.VK_RWIN
            or >= 0xA2 and <= 0xA5 // left/right Ctrl and Alt
            or >= NativeMethods.VK_PRIOR and <= NativeMethods.VK_DOWN // Page Up/Down, End, Home, arrows
            or NativeMethods.VK_ESCAPE or NativeMethods.VK_DELETE)
            return true;
        return IsDown(NativeMethods.VK_CONTROL) || IsDown(NativeMethods.VK_MENU)
               || IsDown(NativeMethods.VK_LWIN) || IsDown(NativeMethods.VK_RWIN);
    }

    private static bool IsDown(uint vk) => (NativeMethods.GetAsyncKeyState((int)vk) & 0x8000) != 0;

    /// <summary>
    /// The character the key types in the foreground window's layout, with the live Shift and Caps
    /// Lock state; the no-state-change flag leaves a pending dead key to the application.
    /// </summary>
    private static bool TryGetChar(uint vk, uint scanCode, nint foreground, out char ch)
    {
        ch = '\0';
        var layout = NativeMethods.GetKeyboardLayout(NativeMethods.GetWindowThreadProcessId(foreground, out _));
        var state = new byte[256];
        if (IsDown(NativeMethods.VK_SHIFT)) state[NativeMethods.VK_SHIFT] = 0x80;
        if ((NativeMethods.GetKeyState((int)NativeMethods.VK_CAPITAL) & 1) != 0) state[NativeMethods.VK_CAPITAL] = 0x01;
        var buffer = new StringBuilder(8);
        var count = NativeMethods.ToUnicodeEx(vk, scanCode, state, buffer, buffer.Capacity,
            NativeMethods.TOUNICODE_NO_STATE_CHANGE, layout);
        if (count != 1 || buffer.Length == 0) return false;
        ch = buffer[0];
        return true;
    }

    public void Dispose()
    {
        Stop();
        _hook.Dispose();
    }
}

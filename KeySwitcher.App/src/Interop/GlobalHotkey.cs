using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Interop;
using KeySwitcher.Core.Logging;

namespace KeySwitcher.App.Interop;

/// <summary>
/// Global hotkey registered with <c>RegisterHotKey</c> on a hidden, zero-size window.
/// </summary>
public sealed class GlobalHotkey : IDisposable
{
    /// <summary>
    /// The id only has to be unique among hotkeys registered on this window; the same value is used
    /// to register, to unregister and to match WM_HOTKEY.
    /// </summary>
    private const int Id = 0x4B53; // 'KS' — arbitrary id within 0x0000–0xBFFF owned by this window

    private readonly HwndSource _source;
    private bool _registered;
    public string CurrentGesture { get; private set; } = string.Empty;

    private GlobalHotkey(HwndSource source)
    {
        _source = source;
        // Without this hook, WM_HOTKEY posted to this window never reaches Pressed.
        _source.AddHook(WndProc);
    }

    public event Action? Pressed;

    public static GlobalHotkey Create()
    {
        // The source exists only to own a window handle for RegisterHotKey. It has zero size, an
        // off-screen position and no style, so it is never seen.
        var parameters = new HwndSourceParameters("KeySwitcherHotkeyWindow")
        {
            Width = 0,
            Height = 0,
            PositionX = -10_000,
            PositionY = -10_000,
            WindowStyle = 0,
            ExtendedWindowStyle = 0,
        };
        return new GlobalHotkey(new HwndSource(parameters));
    }

    public bool TryRegister(string gesture, out string error)
    {
        error = string.Empty;
        // Any previous gesture is released first, so a failed re-registration leaves no hotkey
        // active rather than the old one.
        Unregister();

        if (!TryParse(gesture, out var modifiers, out var vk))
        {
            error = $"Не удалось разобрать горячую клавишу «{gesture}»";
            return false;
        }

        // MOD_NOREPEAT stops auto-repeat from raising Pressed over and over while the key is held
        // down.
        if (!NativeMethods.RegisterHotKey(_source.Handle, Id, modifiers | NativeMethods.MOD_NOREPEAT, vk))
        {
            error = $"Горячая клавиша «{gesture}» уже занята другим приложением";
            Log.Warn(error);
            return false;
        }
        _registered = true;
        CurrentGesture = gesture ?? string.Empty;
        Log.Info($"Горячая клавиша зарегистрирована: {CurrentGesture}");
        return true;
    }

    public void Unregister()
    {
        if (!_registered) return;
        NativeMethods.UnregisterHotKey(_source.Handle, Id);
        _registered = false;
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // Other hotkey ids and other messages fall through unhandled to default processing.
        if (msg == NativeMethods.WM_HOTKEY && wParam.ToInt32() == Id)
        {
            handled = true;
            // Handler exceptions are logged and not rethrown, so a failing handler cannot break
            // the window's message loop.
            try { Pressed?.Invoke(); }
            catch (Exception exception) { Log.Error("Ошибка обработки горячей клавиши", exception); }
        }
        return nint.Zero;
    }

    public static bool TryParse(string gesture, out uint modifiers, out uint vk)
    {
        modifiers = 0;
        vk = 0;
        if (string.IsNullOrWhiteSpace(gesture)) return false;
        // With TrimEntries and RemoveEmptyEntries, "Ctrl + + A" yields "Ctrl" and "A".
        var parts = gesture.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var part in parts)
        {
            switch (part.Trim().ToLowerInvariant())
            {
                case "ctrl" or "control": modifiers |= NativeMethods.MOD_CONTROL; continue;
                case "shift": modifiers |= NativeMethods.MOD_SHIFT; continue;
                case "alt": modifiers |= NativeMethods.MOD_ALT; continue;
                case "win" or "windows": modifiers |= NativeMethods.MOD_WIN; continue;
            }
            // Any part that is not a modifier overwrites vk, so with several keys the last one
            // wins. For example, "Ctrl+A+B" registers Ctrl+B.
            if (!Enum.TryParse<Key>(NormalizeKeyName(part.Trim()), true, out var key)) return false;
            vk = (uint)KeyInterop.VirtualKeyFromKey(key);
        }
        // A gesture made only of modifiers is rejected because vk stays 0.
        return vk != 0;
    }

    /// <summary>True for keys that produce a printable character — such a hotkey without a
    /// modifier would intercept ordinary typing and is rejected.</summary>
    public static bool IsPrintableKey(uint vk)
    {
        if (vk is >= 0x30 and <= 0x5A) return true; // 0-9, A-Z
        if (vk is >= NativeMethods.VK_OEM_1 and <= NativeMethods.VK_OEM_3) return true; // ; = , - . / `
        if (vk is >= 0xDB and <= 0xDE) return true; // [ \ ] '
        if (vk is NativeMethods.VK_SPACE or NativeMethods.VK_TAB or NativeMethods.VK_RETURN) return true; // space, tab, enter
        return false;
    }

    public static bool IsUsable(string gesture, out string error)
    {
        error = string.Empty;
        if (!TryParse(gesture, out var modifiers, out var vk))
        {
            error = "Не удалось разобрать сочетание.";
            return false;
        }
        // Shift alone counts as a modifier here, so Shift+A passes this check.
        if (modifiers == 0 && IsPrintableKey(vk))
        {
            error = "Одиночная печатная клавиша перехватит обычный ввод. Добавьте Ctrl/Alt/Shift или выберите F-клавишу.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// WPF's Key enum names the digits D0–D9, so "5" becomes "D5". F-key names pass through
    /// unchanged.
    /// </summary>
    private static string NormalizeKeyName(string part) => part switch
    {
        "F1" => part,
        "F2" => part,
        "F3" => part,
        "F4" => part,
        "F5" => part,
        "F6" => part,
        "F7" => part,
        "F8" => part,
        "F9" => part,
        "F10" => part,
        "F11" => part,
        "F12" => part,
        _ => part.Length == 1 && char.IsDigit(part[0]) ? "D" + part : part,
    };

    public void Dispose()
    {
        // The hotkey is unregistered before the window is destroyed, while the handle is still
        // valid.
        Unregister();
        _source.RemoveHook(WndProc);
        _source.Dispose();
    }
}

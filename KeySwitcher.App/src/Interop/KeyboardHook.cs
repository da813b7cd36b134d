using System.Runtime.InteropServices;
using KeySwitcher.Core.Logging;

namespace KeySwitcher.App.Interop;

/// <summary>
/// Low-level keyboard hook (WH_KEYBOARD_LL). Keystroke handling is inherently callback-shaped,
/// so this class owns exactly one hook handle and the delegate that must stay alive for the
/// lifetime of that handle — otherwise the callback is garbage-collected and the hook detaches.
/// </summary>
internal sealed class KeyboardHook : IDisposable
{
    private nint _handle = nint.Zero;
    private NativeMethods.LowLevelKeyboardProc? _callback;

    /// <summary>
    /// Events with LLKHF_INJECTED are passed on unhandled unless KEYSWITCHER_ALLOW_INJECTED=1.
    /// </summary>
    private static readonly bool AllowInjected =
        Environment.GetEnvironmentVariable("KEYSWITCHER_ALLOW_INJECTED") == "1";

    /// <summary>Raised on every WM_KEYDOWN. Return <c>true</c> to swallow the keystroke.</summary>
    public event Func<NativeMethods.KBDLLHOOKSTRUCT, int, bool>? KeyDown;

    /// <summary>Raised on every WM_KEYUP. Return <c>true</c> to swallow the keystroke.</summary>
    public event Func<NativeMethods.KBDLLHOOKSTRUCT, int, bool>? KeyUp;

    public bool IsInstalled => _handle != nint.Zero;

    public bool Install()
    {
        if (_handle != nint.Zero) return true;
        // The delegate is stored in a field so the GC cannot collect it while the native hook
        // still calls it.
        _callback = Callback;
        // For a low-level hook in the current process, the current module handle is enough and the
        // thread id is 0, which means global.
        var module = NativeMethods.GetModuleHandle(null);
        _handle = NativeMethods.SetWindowsHookEx(NativeMethods.WH_KEYBOARD_LL, _callback, module, 0);
        if (_handle == nint.Zero)
        {
            var error = Marshal.GetLastWin32Error();
            Log.Error($"Не удалось установить клавиатурный хук (Win32 error {error})");
            return false;
        }
        Log.Info("Клавиатурный хук установлен");
        return true;
    }

    public void Uninstall()
    {
        if (_handle == nint.Zero) return;
        NativeMethods.UnhookWindowsHookEx(_handle);
        _handle = nint.Zero;
        _callback = null;
        Log.Info("Клавиатурный хук снят");
    }

    private nint Callback(int nCode, nint wParam, nint lParam)
    {
        // This is checked before reading lParam, because with a negative code lParam may not hold
        // a KBDLLHOOKSTRUCT.
        if (nCode < 0)
        {
            // A negative code must be passed on without processing.
            return NativeMethods.CallNextHookEx(_handle, nCode, wParam, lParam);
        }

        try
        {
            var data = Marshal.PtrToStructure<NativeMethods.KBDLLHOOKSTRUCT>(lParam);
            // Injected events are skipped by default, so the keystrokes this app sends through
            // SendInput do not re-enter its own handlers.
            if ((data.flags & NativeMethods.LLKHF_INJECTED) != 0 && !AllowInjected)
            {
                return NativeMethods.CallNextHookEx(_handle, nCode, wParam, lParam);
            }

            var message = wParam.ToInt32();
            // The SYS variants are included so that keys pressed while Alt is held still reach
            // KeyDown and KeyUp.
            var isDown = message == NativeMethods.WM_KEYDOWN || message == NativeMethods.WM_SYSKEYDOWN;
            var isUp = message == NativeMethods.WM_KEYUP || message == NativeMethods.WM_SYSKEYUP;

            if (isDown && KeyDown is { } down && down(data, message))
            {
                // A nonzero return without calling the next hook swallows the key for every
                // application.
                return 1;
            }
            if (isUp && KeyUp is { } up && up(data, message))
            {
                return 1;
            }
        }
        catch (Exception exception)
        {
            Log.Error("Ошибка в обработчике клавиатурного хука", exception);
        }

        // After an exception, the key is passed on rather than swallowed.
        return NativeMethods.CallNextHookEx(_handle, nCode, wParam, lParam);
    }

    public void Dispose() => Uninstall();
}

using System.Diagnostics;
using System.IO;
using System.Text;
using KeySwitcher.Core.Services;

namespace KeySwitcher.App.Interop;

/// <summary>Describes the foreground window's process and the focused control, for exceptions and password fields.</summary>
internal static class ForegroundApp
{
    /// <summary>
    /// The process name carries ".exe", as the rules added by the process picker do. The path comes
    /// from QueryFullProcessImageName, which needs only limited rights and so also works for
    /// elevated processes.
    /// </summary>
    public static ProcessInfo Describe(nint hwnd)
    {
        if (hwnd == nint.Zero) return ProcessInfo.Unknown;
        NativeMethods.GetWindowThreadProcessId(hwnd, out var pid);
        if (pid == 0) return ProcessInfo.Unknown;

        var path = QueryPath(pid);
        var name = path != null ? Path.GetFileName(path) : string.Empty;
        if (name.Length == 0)
        {
            try
            {
                using var process = Process.GetProcessById((int)pid);
                name = process.ProcessName + ".exe";
            }
            catch { /* процесс уже завершился */ }
        }
        return new ProcessInfo((int)pid, name, path, ClassOf(hwnd), TitleOf(hwnd));
    }

    /// <summary>The control that has the keyboard focus in the foreground thread, its class and its parent's class.</summary>
    public static (nint Hwnd, string Class, string ParentClass) GetFocusedControlInfo()
    {
        var foreground = NativeMethods.GetForegroundWindow();
        if (foreground == nint.Zero) return (nint.Zero, string.Empty, string.Empty);
        var thread = NativeMethods.GetWindowThreadProcessId(foreground, out _);
        var info = new NativeMethods.GUITHREADINFO { cbSize = System.Runtime.InteropServices.Marshal.SizeOf<NativeMethods.GUITHREADINFO>() };
        if (!NativeMethods.GetGUIThreadInfo(thread, ref info) || info.hwndFocus == nint.Zero)
            return (nint.Zero, string.Empty, string.Empty);
        var parent = NativeMethods.GetParent(info.hwndFocus);
        return (info.hwndFocus, ClassOf(info.hwndFocus), parent == nint.Zero ? string.Empty : ClassOf(parent));
    }

    private static string? QueryPath(uint pid)
    {
        var handle = NativeMethods.OpenProcess(NativeMethods.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (handle == nint.Zero) return null;
        try
        {
            var buffer = new StringBuilder(1024);
            var size = buffer.Capacity;
            return NativeMethods.QueryFullProcessImageName(handle, 0, buffer, ref size) ? buffer.ToString(0, size) : null;
        }
        finally
        {
            NativeMethods.CloseHandle(handle);
        }
    }

    private static string ClassOf(nint hwnd)
    {
        var buffer = new StringBuilder(256);
        return NativeMethods.GetClassName(hwnd, buffer, buffer.Capacity) > 0 ? buffer.ToString() : string.Empty;
    }

    private static string TitleOf(nint hwnd)
    {
        var buffer = new StringBuilder(512);
        return NativeMethods.GetWindowText(hwnd, buffer, buffer.Capacity) > 0 ? buffer.ToString() : string.Empty;
    }
}

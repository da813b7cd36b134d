using System.Runtime.InteropServices;
using System.Text;

namespace KeySwitcher.App.Interop;

/// <summary>
/// Reads and writes <see cref="CF_UNICODETEXT"/> directly through user32/kernel32, so clipboard
/// round-trips don't depend on WPF's dispatcher being pumped or on an STA thread.
/// </summary>
internal static class Clipboard32
{
    private const uint CF_UNICODETEXT = 13;
    private const uint GMEM_MOVEABLE = 0x0002;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool OpenClipboard(nint hWndNewOwner);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool CloseClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool EmptyClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetClipboardData(uint uFormat, nint hMem);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint GetClipboardData(uint uFormat);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool IsClipboardFormatAvailable(uint format);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint GlobalAlloc(uint uFlags, nuint dwBytes);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint GlobalLock(nint hMem);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalUnlock(nint hMem);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint GlobalFree(nint hMem);

    /// <summary>Returns the Unicode text on the clipboard, or null if there is none.</summary>
    public static string? TryGetText()
    {
        try
        {
            // The format is checked before opening the clipboard so that the common no-text case
            // returns without taking the clipboard lock.
            if (!IsClipboardFormatAvailable(CF_UNICODETEXT)) return null;
            // Only one process can hold the clipboard open at a time. If another holds it, this
            // returns null as though there were no text.
            if (!OpenClipboard(nint.Zero)) return null;
            try
            {
                var handle = GetClipboardData(CF_UNICODETEXT);
                if (handle == nint.Zero) return null;
                var pointer = GlobalLock(handle);
                if (pointer == nint.Zero) return null;
                // Reading stops at the first NUL, so text containing embedded NULs comes back
                // truncated.
                try { return Marshal.PtrToStringUni(pointer); }
                finally { GlobalUnlock(handle); }
            }
            finally { CloseClipboard(); }
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Places <paramref name="text"/> on the clipboard as Unicode. Returns whether it succeeded.</summary>
    public static bool SetText(string text)
    {
        nint memory = nint.Zero;
        try
        {
            // CF_UNICODETEXT requires a terminating NUL. For example, "ab" becomes 6 bytes: two
            // UTF-16 units plus the terminator.
            var bytes = Encoding.Unicode.GetBytes(text + "\0");
            memory = GlobalAlloc(GMEM_MOVEABLE, (nuint)bytes.Length);
            if (memory == nint.Zero) return false;

            var pointer = GlobalLock(memory);
            if (pointer == nint.Zero) return false;
            try { Marshal.Copy(bytes, 0, pointer, bytes.Length); }
            finally { GlobalUnlock(memory); }

            if (!OpenClipboard(nint.Zero)) return false;
            try
            {
                // The clipboard is emptied first, which makes this process the owner and removes
                // every other format, not just text.
                EmptyClipboard();
                if (SetClipboardData(CF_UNICODETEXT, memory) == nint.Zero) return false;
                // Once SetClipboardData succeeds the system owns the memory, so it is cleared here
                // to keep the finally block from freeing it.
                memory = nint.Zero; // ownership transferred to the system
                return true;
            }
            finally { CloseClipboard(); }
        }
        catch
        {
            return false;
        }
        finally
        {
            // Memory is freed on any failure after allocation, including when another process
            // holds the clipboard.
            if (memory != nint.Zero) GlobalFree(memory);
        }
    }
}

using System.Runtime.InteropServices;

namespace KeySwitcher.App.Interop;

/// <summary>Win32 surface required by the keystroke transform engine.</summary>
internal static partial class NativeMethods
{
    // ---- Hooks ----
    public const int WH_KEYBOARD_LL = 13;
    /// <summary>
    /// Kept alongside WH_KEYBOARD_LL so both low-level hook ids stay together; only the keyboard
    /// hook is installed in the code shown.
    /// </summary>
    public const int WH_MOUSE_LL = 14;

    public const int WM_KEYDOWN = 0x0100;
    public const int WM_KEYUP = 0x0101;
    public const int WM_SYSKEYDOWN = 0x0104;
    public const int WM_SYSKEYUP = 0x0105;
    public const int WM_LBUTTONDOWN = 0x0201;
    public const int WM_RBUTTONDOWN = 0x0204;

    // ---- Virtual keys ----
    public const uint VK_BACK = 0x08;
    public const uint VK_TAB = 0x09;
    public const uint VK_RETURN = 0x0D;
    public const uint VK_SHIFT = 0x10;
    public const uint VK_CONTROL = 0x11;
    public const uint VK_MENU = 0x12;       // Alt
    public const uint VK_CAPITAL = 0x14;    // Caps Lock
    public const uint VK_ESCAPE = 0x1B;
    public const uint VK_SPACE = 0x20;
    public const uint VK_PRIOR = 0x21;      // Page Up
    public const uint VK_NEXT = 0x22;       // Page Down
    public const uint VK_END = 0x23;
    public const uint VK_HOME = 0x24;
    public const uint VK_LEFT = 0x25;
    public const uint VK_UP = 0x26;
    public const uint VK_RIGHT = 0x27;
    public const uint VK_DOWN = 0x28;
    public const uint VK_INSERT = 0x2D;
    public const uint VK_DELETE = 0x2E;
    public const uint VK_LWIN = 0x5B;
    public const uint VK_RWIN = 0x5C;
    public const uint VK_OEM_1 = 0xBA;      // ; :
    public const uint VK_OEM_3 = 0xC0;      // ` ~
    public const uint VK_OEM_4 = 0xDB;      // [ {
    public const uint VK_OEM_6 = 0xDD;      // ] }
    public const uint VK_F1 = 0x70;

    // ---- SendInput ----
    public const uint INPUT_KEYBOARD = 1;
    public const uint KEYEVENTF_KEYUP = 0x2;
    public const uint KEYEVENTF_UNICODE = 0x4;
    public const uint KEYEVENTF_EXTENDEDKEY = 0x1;

    /// <summary>
    /// INPUT must match the native layout exactly, because SendInput rejects a call whose cbSize
    /// differs from sizeof(INPUT).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct INPUT
    {
        public uint type;
        public InputUnion U;
    }

    /// <summary>
    /// All three members overlap at offset 0, as in the native union. MOUSEINPUT is the largest, so
    /// it fixes the size of the union and therefore the size of INPUT.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct InputUnion
    {
        [FieldOffset(0)] public KEYBDINPUT ki;
        [FieldOffset(0)] public MOUSEINPUT mi;
        [FieldOffset(0)] public HARDWAREINPUT hi;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct KEYBDINPUT
    {
        public ushort wVk;
        public ushort wScan;
        public uint dwFlags;
        public uint time;
        /// <summary>
        /// UIntPtr keeps this field pointer-sized, so the struct size is correct on both 32- and
        /// 64-bit processes.
        /// </summary>
        public UIntPtr dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MOUSEINPUT
    {
        public int dx;
        public int dy;
        public uint mouseData;
        public uint dwFlags;
        public uint time;
        public UIntPtr dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct HARDWAREINPUT
    {
        /// <summary>
        /// Nothing here reads HARDWAREINPUT; it is declared so the union mirrors the native one.
        /// </summary>
        public uint uMsg;
        public ushort wParamL;
        public ushort wParamH;
    }

    /// <summary>
    /// SetLastError lets Send report Marshal.GetLastWin32Error after a failure.
    /// </summary>
    [LibraryImport("user32.dll", SetLastError = true)]
    public static partial uint SendInput(uint nInputs, [MarshalUsing(CountElementName = nameof(nInputs))] [In] INPUT[] pInputs, int cbSize);
}

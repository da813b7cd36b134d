using System.Globalization;
using System.Text;

namespace KeySwitcher.App.Interop;

/// <summary>
/// Translates typed text between the installed keyboard layouts by probing them with
/// <c>VkKeyScanEx</c> and <c>ToUnicodeEx</c>.
/// </summary>
internal static class LayoutAliases
{
    /// <summary>HKLs of the installed keyboard layouts, in the OS preference order.</summary>
    public static IReadOnlyList<nint> InstalledLayouts()
    {
        try
        {
            // Calling with 0 and null returns the count needed, so the buffer is sized exactly.
            var count = NativeMethods.GetKeyboardLayoutList(0, null);
            if (count <= 0) return Array.Empty<nint>();
            var buffer = new nint[count];
            var returned = NativeMethods.GetKeyboardLayoutList(count, buffer);
            if (returned <= 0) return Array.Empty<nint>();
            // The count is trimmed to the second result in case layouts changed between the two
            // calls.
            return buffer.Take(returned).ToArray();
        }
        catch { return Array.Empty<nint>(); }
    }

    /// <summary>
    /// Strings the fragment could have been typed as in another layout. The first installed
    /// layout that can type the whole fragment is taken as its source; every other installed
    /// layout is tried as a target.
    /// </summary>
    public static IReadOnlyList<string> GetAliases(string trigger)
    {
        if (string.IsNullOrEmpty(trigger)) return Array.Empty<string>();
        var layouts = InstalledLayouts();
        if (layouts.Count < 2) return Array.Empty<string>();

        // Only the first layout that can type every character is used as the source. A fragment
        // that several layouts can type takes its keys from the earliest layout in the list.
        foreach (var current in layouts)
        {
            if (!TryGetKeys(trigger, current, out var keys)) continue;
            var aliases = new List<string>();
            foreach (var other in layouts)
            {
                if (other == current) continue;
                var alias = ConvertKeys(keys, other);
                // Aliases that convert back to the trigger itself, such as digits, are left out.
                if (!string.IsNullOrEmpty(alias) && !string.Equals(alias, trigger, StringComparison.Ordinal))
                {
                    aliases.Add(alias);
                }
            }
            return aliases;
        }
        return Array.Empty<string>();
    }

    /// <summary>
    /// Converts <paramref name="text"/> to the layout <paramref name="targetLayout"/>: each character
    /// is mapped to the key that produces it in an installed layout and read back in the target layout.
    /// </summary>
    public static string Convert(string text, nint targetLayout)
    {
        if (string.IsNullOrEmpty(text) || targetLayout == nint.Zero) return text;
        var layouts = InstalledLayouts();
        if (layouts.Count == 0) return text;

        var builder = new StringBuilder(text.Length + 8);
        foreach (var ch in text)
        {
            // Control characters are copied as they are, because VkKeyScanEx would map them to
            // Ctrl combinations.
            if (ch is '\r' or '\n' or '\t' || ch < ' ')
            {
                builder.Append(ch);
                continue;
            }

            (ushort Vk, byte Shift)? key = null;
            foreach (var layout in layouts)
            {
                // For each character, the source layout is the first one that can type it, so the
                // source can differ from one character to the next.
                var scan = NativeMethods.VkKeyScanEx(ch, layout);
                if (scan == -1) continue;
                // The low byte of VkKeyScanEx is the VK and the high byte holds the shift state:
                // bit 1 Shift, bit 2 Ctrl, bit 4 Alt. For example, 0x0141 means Shift plus VK
                // 0x41.
                key = ((ushort)(scan & 0xFF), (byte)((scan >> 8) & 0xFF));
                break;
            }
            if (key is null) { builder.Append(ch); continue; }

            if (TryToUnicode(key.Value.Vk, key.Value.Shift, targetLayout, out var translated))
            {
                builder.Append(translated);
            }
            else
            {
                builder.Append(ch);
            }
        }
        return builder.ToString();
    }

    private static bool TryGetKeys(string text, nint layout, out (ushort Vk, byte Shift)[] keys)
    {
        var list = new List<(ushort Vk, byte Shift)>(text.Length);
        foreach (var ch in text)
        {
            var scan = NativeMethods.VkKeyScanEx(ch, layout);
            if (scan == -1) { keys = Array.Empty<(ushort, byte)>(); return false; }
            list.Add(((ushort)(scan & 0xFF), (byte)((scan >> 8) & 0xFF)));
        }
        keys = list.ToArray();
        return keys.Length > 0;
    }

    private static string? ConvertKeys(IReadOnlyList<(ushort Vk, byte Shift)> keys, nint layout)
    {
        var builder = new StringBuilder(keys.Count);
        foreach (var (vk, shift) in keys)
        {
            // A NUL or a dead key anywhere in the fragment rejects the whole alias, so a partial
            // conversion is never returned.
            if (!TryToUnicode(vk, shift, layout, out var ch) || ch == '\0') return null;
            builder.Append(ch);
        }
        return builder.ToString();
    }

    private static bool TryToUnicode(ushort vk, byte shift, nint layout, out char ch)
    {
        ch = '\0';
        // 0x80 is the "key down" bit in the key-state array. All other keys count as up, including
        // Caps Lock.
        var state = new byte[256];
        if ((shift & 1) != 0) state[NativeMethods.VK_SHIFT] = 0x80;
        if ((shift & 2) != 0) state[NativeMethods.VK_CONTROL] = 0x80;
        if ((shift & 4) != 0) state[NativeMethods.VK_MENU] = 0x80;

        var scan = NativeMethods.MapVirtualKey(vk, 0);
        var buffer = new StringBuilder(8);
        // Flags of 0 let ToUnicodeEx change the layout's dead-key state. Results above 1, such as
        // ligatures, are treated as failure.
        var count = NativeMethods.ToUnicodeEx(vk, scan, state, buffer, buffer.Capacity, 0, layout);
        if (count == 1 && buffer.Length > 0)
        {
            ch = buffer[0];
            return true;
        }
        if (count < 0)
        {
            // A negative result means a dead key is waiting for its base character. Clear it by
            // running the call again with the same state.
            var flush = new StringBuilder(8);
            NativeMethods.ToUnicodeEx(vk, scan, state, flush, flush.Capacity, 0, layout);
        }
        return false;
    }

    /// <summary>Human-readable name of a layout, for logging.</summary>
    public static string LayoutDisplayName(nint layout)
    {
        // The low word of an HKL is the language id. For example, HKL 0x04090409 gives 0x0409.
        try { return CultureInfo.GetCultureInfo(unchecked((ushort)(layout.ToInt64() & 0xFFFF))).DisplayName; }
        catch { return "0x" + layout.ToInt64().ToString("X"); }
    }
}

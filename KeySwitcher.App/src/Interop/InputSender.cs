using System.Runtime.InteropServices;
using System.Windows.Threading;

namespace KeySwitcher.App.Interop;

/// <summary>Sends corrective keystrokes to the target application via <c>SendInput</c>.</summary>
public sealed class InputSender
{
    /// <summary>dwExtraInfo marker attached to every event injected by this class.</summary>
    public static readonly UIntPtr Magic = unchecked((UIntPtr)0x4B535754u); // 'KSWT'

    /// <summary>
    /// Each backspace is a down/up pair, so the buffer holds exactly count*2 events.
    /// </summary>
    public void SendBackspaces(int count)
    {
        if (count <= 0) return;
        var list = new List<NativeMethods.INPUT>(count * 2);
        for (var i = 0; i < count; i++)
        {
            list.Add(Key(NativeMethods.VK_BACK, 0, false));
            list.Add(Key(NativeMethods.VK_BACK, 0, true));
        }
        Send(list);
    }

    public void SendText(string text)
    {
        if (string.IsNullOrEmpty(text)) return;
        var list = new List<NativeMethods.INPUT>(text.Length + 4);
        foreach (var c in text)
        {
            switch (c)
            {
                // CR is dropped and LF becomes Enter, so "\r\n" produces one Enter, not two.
                case '\r':
                    continue;
                case '\n':
                    list.Add(Key(NativeMethods.VK_RETURN, 0, false));
                    list.Add(Key(NativeMethods.VK_RETURN, 0, true));
                    continue;
                case '\t':
                    list.Add(Key(NativeMethods.VK_TAB, 0, false));
                    list.Add(Key(NativeMethods.VK_TAB, 0, true));
                    continue;
            }
            // KEYEVENTF_UNICODE sends the character itself, independent of the target's active
            // layout. A surrogate pair goes as two separate UTF-16 units.
            list.Add(Unicode(c, false));
            list.Add(Unicode(c, true));
        }
        Send(list);
    }

    /// <summary>Sends a trailing separator with the key that produced it (Space/Tab/Enter go as VK keys).</summary>
    public void SendTerminator(uint vk, char printable)
    {
        // Space, Tab and Enter are sent as real keys because many applications treat the key
        // itself differently from the bare character.
        if (vk is NativeMethods.VK_SPACE or NativeMethods.VK_TAB or NativeMethods.VK_RETURN)
        {
            Send(new[] { Key(vk, 0, false), Key(vk, 0, true) });
        }
        else
        {
            Send(new[] { Unicode(printable, false), Unicode(printable, true) });
        }
    }

    /// <summary>Sends Ctrl+C to the foreground application.</summary>
    public void SendCopy() => SendClipboardChord(0x43 /* C */);

    /// <summary>Sends Ctrl+V (or Shift+Insert) to the foreground application.</summary>
    public void SendPaste(bool shiftInsert = false)
    {
        if (shiftInsert)
        {
            // Shift is pressed first and released last so that Insert is seen with Shift held
            // down.
            Send(new[]
            {
                Key(NativeMethods.VK_SHIFT, 0, false),
                Key(NativeMethods.VK_INSERT, 0, false),
                Key(NativeMethods.VK_INSERT, 0, true),
                Key(NativeMethods.VK_SHIFT, 0, true),
            });
        }
        else
        {
            SendClipboardChord(0x56 /* V */);
        }
    }

    private void SendClipboardChord(ushort vk) => Send(new[]
    {
        Key(NativeMethods.VK_CONTROL, 0, false),
        Key(vk, 0, false),
        Key(vk, 0, true),
        Key(NativeMethods.VK_CONTROL, 0, true),
    });

    /// <summary>
    /// Puts <paramref name="text"/> on the clipboard, pastes it over the current selection and
    /// restores the clipboard shortly afterwards. Far more reliable than key-by-key typing for
    /// a multi-word fragment, at the cost of briefly borrowing the clipboard.
    /// </summary>
    public void PasteText(string text, bool shiftInsert = false)
    {
        if (string.IsNullOrEmpty(text)) return;
        var previous = Clipboard32.TryGetText();
        // If the clipboard cannot be taken, the text is typed instead and the previous content is
        // left untouched.
        if (!Clipboard32.SetText(text)) { SendText(text); return; }

        SendPaste(shiftInsert);

        // When the clipboard held no text, the pasted text stays on it and nothing is restored.
        if (previous is not null)
        {
            // Give the target app time to read the clipboard before putting the old content back.
            _ = Task.Run(async () =>
            {
                // 250 ms gives the target time to read the clipboard before it is overwritten. If
                // the old content is put back sooner, the old content gets pasted instead.
                await Task.Delay(250).ConfigureAwait(false);
                Clipboard32.SetText(previous);
            });
        }
    }

    private static NativeMethods.INPUT Unicode(char c, bool keyUp) => new()
    {
        type = NativeMethods.INPUT_KEYBOARD,
        U = new NativeMethods.InputUnion
        {
            ki = new NativeMethods.KEYBDINPUT
            {
                wVk = 0,
                wScan = c,
                dwFlags = NativeMethods.KEYEVENTF_UNICODE | (keyUp ? NativeMethods.KEYEVENTF_KEYUP : 0),
                time = 0,
                dwExtraInfo = Magic,
            },
        },
    };

    private static NativeMethods.INPUT Key(uint vk, ushort scan, bool keyUp)
    {
        var flags = keyUp ? NativeMethods.KEYEVENTF_KEYUP : 0u;
        // These navigation and editing keys are extended keys. Without the flag, the scan code can
        // be read as the numeric-keypad equivalent.
        if (vk is NativeMethods.VK_PRIOR or NativeMethods.VK_NEXT or NativeMethods.VK_HOME
            or NativeMethods.VK_END or NativeMethods.VK_LEFT or NativeMethods.VK_RIGHT
            or NativeMethods.VK_UP or NativeMethods.VK_DOWN
            or NativeMethods.VK_DELETE or NativeMethods.VK_INSERT)
        {
            flags |= NativeMethods.KEYEVENTF_EXTENDEDKEY;
        }
        return new NativeMethods.INPUT
        {
            type = NativeMethods.INPUT_KEYBOARD,
            U = new NativeMethods.InputUnion
            {
                ki = new NativeMethods.KEYBDINPUT
                {
                    wVk = (ushort)vk,
                    wScan = scan != 0 ? scan : (ushort)NativeMethods.MapVirtualKey(vk, 0),
                    dwFlags = flags,
                    time = 0,
                    dwExtraInfo = Magic,
                },
            },
        };
    }

    private static void Send(IReadOnlyList<NativeMethods.INPUT> inputs)
    {
        if (inputs.Count == 0) return;
        // Arrays are passed as they are; any other list is copied to an array for marshalling.
        var array = inputs as NativeMethods.INPUT[] ?? inputs.ToArray();
        // SendInput returns the number of events inserted, and 0 means input was blocked. Partial
        // insertion is not detected here.
        if (NativeMethods.SendInput((uint)array.Length, array, Marshal.SizeOf<NativeMethods.INPUT>()) == 0)
        {
            Core.Logging.Log.Warn($"SendInput не выполнен (Win32 error {Marshal.GetLastWin32Error()})");
        }
    }
}

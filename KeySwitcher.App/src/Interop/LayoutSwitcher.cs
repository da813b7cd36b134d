using System.Runtime.CompilerServices;
using System.Threading;

namespace KeySwitcher.App.Interop;

/// <summary>
/// Turns the text selected in the foreground application into its equivalent in the next
/// installed keyboard layout. Repeated presses cycle through the installed layouts.
/// </summary>
internal sealed class LayoutSwitcher
{
    private readonly InputSender _sender;

    /// <summary>Window and layout of an in-progress conversion, so repeats cycle instead of drifting.</summary>
    private nint _cycleWindow;
    private int _cycleIndex = -1;

    /// <summary>Clipboard text that the last conversion will put back once its paste is read; null when none waits.</summary>
    private StrongBox<string>? _pendingRestore;
    private readonly object _restoreLock = new();

    public LayoutSwitcher(InputSender sender) => _sender = sender;

    /// <summary>Returns a short human-readable result for the tray balloon.</summary>
    public async Task<string> TranslateSelectionAsync(CancellationToken ct = default)
    {
        var foreground = NativeMethods.GetForegroundWindow();
        if (foreground == nint.Zero) return "Нет активного окна.";

        // This stops the hotkey from copying and pasting inside this app's own window.
        if (ForegroundApp.Describe(foreground).ProcessId == Environment.ProcessId)
        {
            return "Активно окно KeySwitcher — выделите текст в другом приложении.";
        }

        var layouts = LayoutAliases.InstalledLayouts();
        if (layouts.Count < 2) return "В Windows установлена только одна раскладка — переключать некуда.";

        // The cycle restarts from the window's current layout when focus moves to another window
        // or when the stored index no longer fits the layout count.
        if (_cycleWindow != foreground || _cycleIndex < 0 || _cycleIndex >= layouts.Count)
        {
            var foregroundLayout = NativeMethods.GetKeyboardLayout(
                NativeMethods.GetWindowThreadProcessId(foreground, out _));
            _cycleWindow = foreground;
            // If the foreground layout is not in the list, index 0 is used instead.
            _cycleIndex = Math.Max(0, IndexOf(layouts, foregroundLayout));
        }

        string? previousText;
        lock (_restoreLock)
        {
            // A press within the restore delay of the last one calls that restore off and keeps
            // its saved text; restored later, it would overwrite this press's probe.
            previousText = _pendingRestore?.Value ?? Clipboard32.TryGetText();
            _pendingRestore = null;
        }

        // Prime the clipboard with a unique probe value rather than emptying it — some
        // applications copy nothing when the selection is empty, leaving stale content behind.
        var probe = "\u0001KS-" + Guid.NewGuid().ToString("N");
        if (!Clipboard32.SetText(probe)) return "Не удалось получить доступ к буферу обмена.";

        // This short pause lets the hotkey's modifier keys be released before Ctrl+C is injected,
        // so they do not combine with it.
        await Task.Delay(40, ct).ConfigureAwait(true);
        _sender.SendCopy();

        string? selected = null;
        var deadline = DateTime.UtcNow.AddMilliseconds(1000);
        // The clipboard is polled every 40 ms for up to about 1 s. The copy counts as done when
        // the content is non-empty and differs from the probe.
        while (DateTime.UtcNow < deadline)
        {
            await Task.Delay(40, ct).ConfigureAwait(true);
            var text = Clipboard32.TryGetText();
            if (!string.IsNullOrEmpty(text) && !string.Equals(text, probe, StringComparison.Ordinal))
            {
                selected = text;
                break;
            }
        }

        if (string.IsNullOrEmpty(selected))
        {
            // Put the original clipboard content back so a no-selection press is a no-op.
            if (previousText is not null) Clipboard32.SetText(previousText);
            Core.Logging.Log.Warn("Перевод раскладки: выделенный текст не получен через буфер обмена");
            return "Нет выделенного текста (или приложение не отдаёт выделение в буфер обмена).";
        }
        Core.Logging.Log.Info($"Перевод раскладки: получено {selected.Length} символов, цикл={_cycleIndex}");

        // Successive presses walk forward through the installed layouts, skipping those
        // that leave the text unchanged.
        string? converted = null;
        // This default target is used only if every candidate leaves the text unchanged, and in
        // that case it is not pasted.
        var targetIndex = (_cycleIndex + 1) % layouts.Count;
        nint target = layouts[targetIndex];
        // Steps run from 1 to Count-1, so the starting layout is never retried. With 3 layouts and
        // index 2, the order tried is 0, then 1.
        for (var step = 1; step < layouts.Count; step++)
        {
            var candidateIndex = (_cycleIndex + step) % layouts.Count;
            var candidate = layouts[candidateIndex];
            var text = LayoutAliases.Convert(selected, candidate);
            if (text is not null && !string.Equals(text, selected, StringComparison.Ordinal))
            {
                converted = text;
                target = candidate;
                targetIndex = candidateIndex;
                break;
            }
        }

        if (converted is null)
        {
            if (previousText is not null) Clipboard32.SetText(previousText);
            _cycleWindow = foreground;
            // Even when nothing converts, the cycle still advances one step so the next press
            // starts from a different layout.
            _cycleIndex = (_cycleIndex + 1) % layouts.Count;
            return "Текст не меняется при смене раскладки (цифры/символы).";
        }

        if (!Clipboard32.SetText(converted)) return "Не удалось записать результат в буфер обмена.";
        // This short delay gives the clipboard write time to settle before the paste keystrokes
        // are sent.
        await Task.Delay(20, ct).ConfigureAwait(true);
        _sender.SendPaste();

        if (previousText is not null)
        {
            var restore = new StrongBox<string>(previousText);
            lock (_restoreLock) _pendingRestore = restore;
            _ = Task.Run(async () =>
            {
                // The wait here is longer than PasteText's 250 ms, because a multi-line paste can
                // take longer to read.
                await Task.Delay(500).ConfigureAwait(false);
                lock (_restoreLock)
                {
                    if (_pendingRestore != restore) return;
                    _pendingRestore = null;
                    Clipboard32.SetText(previousText);
                }
            });
        }

        _cycleWindow = foreground;
        _cycleIndex = targetIndex;
        var name = LayoutAliases.LayoutDisplayName(target);
        var nextName = LayoutAliases.LayoutDisplayName(layouts[(targetIndex + 1) % layouts.Count]);
        Core.Logging.Log.Info($"Перевод раскладки: «{Preview(selected)}» → «{Preview(converted)}» ({name})");
        return $"Текст переведён: {name}. Следующее нажатие → {nextName}";
    }

    private static string Preview(string text)
    {
        var clean = text.Replace('\r', ' ').Replace('\n', ' ');
        // For example, a 50-character string becomes its first 37 characters plus "…" in a
        // 38-character preview.
        return clean.Length > 40 ? clean[..37] + "…" : clean;
    }

    public void ResetCycle()
    {
        _cycleWindow = nint.Zero;
        _cycleIndex = -1;
    }

    private static int IndexOf(IReadOnlyList<nint> layouts, nint layout)
    {
        for (var i = 0; i < layouts.Count; i++)
        {
            if (layouts[i] == layout) return i;
        }
        return -1;
    }
}

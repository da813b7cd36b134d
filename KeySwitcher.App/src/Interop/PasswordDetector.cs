/*
 * Decides whether keyboard focus is in a password field, with a cheap check on window class names
 * and a deeper check through UI Automation. Both checks read the settings delegate on every call,
 * so turning detection off takes effect at once. The deep check runs the cheap one first and asks
 * UI Automation only about text-like controls, caching each answer by window handle.
 */
using System.Collections.Concurrent;
using KeySwitcher.Core.Logging;
using KeySwitcher.Core.Models;

namespace KeySwitcher.App.Interop;

public sealed class PasswordDetector
{
    private readonly Func<AppSettings> _settings;
    /// <summary>
    /// Keyed by window handle, and an entry counts as fresh for 2000 ms of Environment.TickCount64.
    /// </summary>
    private readonly ConcurrentDictionary<nint, (bool IsPassword, long Timestamp)> _cache = new();

    /// <summary>
    /// These are matched as case-insensitive substrings, so "Edit" alone already matches "TEdit" or
    /// "RichEdit20W".
    /// </summary>
    private static readonly string[] TextLikeClasses =
    {
        "Edit", "RichEdit", "RICHEDIT", "RichEdit20W", "RichEdit50W",
        "TEdit", "TMemo", "TextArea", "PasswordBox"
    };

    public PasswordDetector(Func<AppSettings> settings)
    {
        _settings = settings;
    }

    public bool IsLikelyPasswordField()
    {
        if (!_settings().DetectPasswordFields)
        {
            return false;
        }

        var (hwnd, cls, parentClass) = ForegroundApp.GetFocusedControlInfo();
        if (hwnd == nint.Zero || string.IsNullOrEmpty(cls))
        {
            return false;
        }

        if (cls.Contains("Password", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // An Edit control whose parent class is "#32770" is counted as a password field without
        // any further probe.
        if (parentClass.Equals("#32770", StringComparison.OrdinalIgnoreCase) && cls.Equals("Edit", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    public bool IsPasswordFieldDeep()
    {
        if (!_settings().DetectPasswordFields)
        {
            return false;
        }

        if (IsLikelyPasswordField())
        {
            return true;
        }

        // Focus is read again here, so it may differ from the control the cheap check saw.
        var (hwnd, cls, _) = ForegroundApp.GetFocusedControlInfo();
        if (hwnd == nint.Zero)
        {
            return false;
        }

        if (!IsTextLike(cls))
        {
            return false;
        }

        var now = Environment.TickCount64;
        // For example, an entry stored at tick 10000 answers until tick 11999, and at 12000 UI
        // Automation is queried again.
        if (_cache.TryGetValue(hwnd, out var cached) && (now - cached.Timestamp) < 2000)
        {
            return cached.IsPassword;
        }

        var result = QueryAutomation(hwnd);
        // Once the map holds more than 64 entries, the whole cache is dropped, and the new result
        // is the only one stored.
        if (_cache.Count > 64)
        {
            _cache.Clear();
        }
        _cache[hwnd] = (result, now);
        return result;
    }

    private static bool IsTextLike(string cls)
    {
        if (string.IsNullOrEmpty(cls))
        {
            return false;
        }

        foreach (var c in TextLikeClasses)
        {
            if (cls.Contains(c, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    private static bool QueryAutomation(nint hwnd)
    {
        try
        {
            var element = System.Windows.Automation.AutomationElement.FromHandle(hwnd);
            if (element is null)
            {
                return false;
            }

            return element.Current.IsPassword;
        }
        catch (Exception ex)
        {
            // Any failure counts as not a password, so a broken probe never blocks switching.
            Log.Debug($"UIA password probe failed: {ex.Message}");
            return false;
        }
    }
}

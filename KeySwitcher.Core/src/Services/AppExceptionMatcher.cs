/*
 * Decides whether the foreground process falls under any enabled exclusion rule. IsExcluded stops
 * at the first enabled rule that Matches. Matches requires every non-blank field of a rule
 * (process name, path, window class) to match, so the fields combine with AND. Names and classes
 * use the case-insensitive WildcardEquals, while paths go through PathMatches.
 */
using KeySwitcher.Core.Models;

namespace KeySwitcher.Core.Services;

/// <summary>Проверка исключений (<see cref="AppExceptionRule"/>) по <see cref="ProcessInfo"/>.</summary>
public static class AppExceptionMatcher
{
    public static bool IsExcluded(IEnumerable<AppExceptionRule> rules, ProcessInfo info)
    {
        if (rules == null || info == null)
            return false;
        // A record with pid 0 and no name, such as ProcessInfo.Unknown, carries nothing to match
        // against, so it is never excluded.
        if (info.ProcessId == 0 && string.IsNullOrEmpty(info.ProcessName))
            return false;
        foreach (AppExceptionRule r in rules)
        {
            if (!r.Enabled)
                continue;
            if (Matches(r, info))
                return true;
        }
        return false;
    }

    public static bool Matches(AppExceptionRule rule, ProcessInfo info)
    {
        // This stays false unless some field is set, so a rule whose fields are all blank matches
        // nothing rather than everything.
        bool any = false;
        if (!string.IsNullOrWhiteSpace(rule.ProcessName))
        {
            any = true;
            string pn = info.ProcessName ?? string.Empty;
            if (!WildcardEquals(rule.ProcessName, pn))
                return false;
        }
        if (!string.IsNullOrWhiteSpace(rule.Path))
        {
            any = true;
            string path = info.FullPath ?? string.Empty;
            if (!PathMatches(rule.Path, path))
                return false;
        }
        if (!string.IsNullOrWhiteSpace(rule.WindowClass))
        {
            any = true;
            string wc = info.WindowClass ?? string.Empty;
            if (!WildcardEquals(rule.WindowClass, wc))
                return false;
        }
        return any;
    }

    /// <summary>Путь: точное сравнение без учёта регистра; или префикс, если паттерн оканчивается на <c>\\</c>.</summary>
    private static bool PathMatches(string pattern, string path)
    {
        if (path.Length == 0)
            return false;
        // Environment variables are expanded and forward slashes are turned into backslashes, so
        // the pattern takes the same form as a Windows full path.
        pattern = Environment.ExpandEnvironmentVariables(pattern).Trim();
        pattern = pattern.Replace('/', '\\');
        // A trailing backslash makes the pattern a folder prefix, so C:\Tools\ matches
        // C:\Tools\bin\a.exe. Any wildcards in such a pattern are compared literally.
        if (pattern.EndsWith('\\'))
            return path.StartsWith(pattern, StringComparison.OrdinalIgnoreCase);
        if (pattern.Contains('*') || pattern.Contains('?'))
            return WildcardEquals(pattern, path);
        return string.Equals(path.TrimEnd('\\'), pattern.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary><c>*</c> — любое число символов; <c>?</c> — ровно один символ; без учёта регистра.</summary>
    public static bool WildcardEquals(string pattern, string value)
    {
        if (pattern.Length == 0)
            return value.Length == 0;
        if (!pattern.Contains('*') && !pattern.Contains('?'))
            return string.Equals(pattern, value, StringComparison.OrdinalIgnoreCase);

        int pi = 0;
        int vi = 0;
        // starPi and starVi remember the last '*' and where its coverage began. On a mismatch the
        // star absorbs one more character. Example with "a*c" against "abc": 'a' matches and '*'
        // is saved at 1. 'c' then fails on 'b', so the star takes 'b'. 'c' matches next and the
        // pattern is used up, giving true.
        int starPi = -1;
        int starVi = 0;
        while (vi < value.Length)
        {
            if (pi < pattern.Length && (pattern[pi] == '?' || CharEquals(pattern[pi], value[vi])))
            {
                pi++;
                vi++;
            }
            else if (pi < pattern.Length && pattern[pi] == '*')
            {
                starPi = pi++;
                starVi = vi;
            }
            else if (starPi >= 0)
            {
                pi = starPi + 1;
                starVi++;
                vi = starVi;
            }
            else
                return false;
        }
        while (pi < pattern.Length && pattern[pi] == '*')
            pi++;
        return pi == pattern.Length;
    }

    private static bool CharEquals(char a, char b) =>
        char.ToUpperInvariant(a) == char.ToUpperInvariant(b);
}

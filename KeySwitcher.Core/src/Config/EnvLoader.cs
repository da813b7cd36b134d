namespace KeySwitcher.Core.Config;

/// <summary>
/// Загрузка .env. Берётся первый найденный файл: в текущей директории, рядом с exe,
/// затем вверх от каталога exe (до 4 уровней).
/// Переменные окружения всегда сильнее значений из файла.
/// </summary>
public static class EnvLoader
{
    private static readonly object Sync = new();
    private static readonly Dictionary<string, string> Values = new(StringComparer.OrdinalIgnoreCase);
    private static volatile bool _loaded;
    private static string? _loadedFrom;

    /// <summary>Все значения из загруженного .env.</summary>
    public static IReadOnlyDictionary<string, string> All
    {
        get
        {
            EnsureLoaded();
            return Values;
        }
    }

    /// <summary>
    /// Read without the lock and without loading; null until EnsureLoaded has found a file.
    /// </summary>
    public static string? LoadedFrom => _loadedFrom;

    /// <summary>Возвращает значение: env var → .env файл → null.</summary>
    public static string? Get(string key)
    {
        EnsureLoaded();
        var env = Environment.GetEnvironmentVariable(key);
        // A blank environment variable does not override the file value.
        if (!string.IsNullOrWhiteSpace(env)) return env;
        return Values.TryGetValue(key, out var v) ? v : null;
    }

    /// <summary>Загружает первый найденный .env.</summary>
    public static void EnsureLoaded()
    {
        if (_loaded) return;
        lock (Sync)
        {
            if (_loaded) return;
            foreach (var path in CandidatePaths())
            {
                if (!File.Exists(path)) continue;
                try
                {
                    ParseFile(path);
                    _loadedFrom = path;
                    break;
                }
                catch { /* следующий источник */ }
            }
            // Set only once the search is over, so a thread that skips the lock never reads Values
            // mid-parse; a failed search is still not retried and a later .env is never picked up.
            _loaded = true;
        }
    }

    private static IEnumerable<string> CandidatePaths()
    {
        // Portable/распакованные сборки: .env в текущей директории или рядом с исполняемым файлом.
        yield return Path.Combine(Directory.GetCurrentDirectory(), ".env");
        yield return Path.Combine(AppContext.BaseDirectory, ".env");

        // Поиск вверх от каталога исполняемого файла.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // The first step repeats BaseDirectory itself, so four levels means the exe folder plus
        // three parents.
        for (var i = 0; i < 4 && dir is not null; i++)
        {
            yield return Path.Combine(dir.FullName, ".env");
            dir = dir.Parent;
        }
    }

    private static void ParseFile(string path)
    {
        foreach (var raw in File.ReadAllLines(path))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#') || line.StartsWith(';')) continue;
            var eq = line.IndexOf('=');
            // eq <= 0 skips lines with no '=' or an empty key; "A=" stores an empty value.
            if (eq <= 0) continue;

            var key = line[..eq].Trim();
            var value = line[(eq + 1)..].Trim();
            // Only matching outer quotes are stripped, with no escape handling; a repeated key
            // takes the last value.
            if (value.Length >= 2 &&
                ((value[0] == '"' && value[^1] == '"') || (value[0] == '\'' && value[^1] == '\'')))
                value = value[1..^1];

            Values[key] = value;
        }
    }
}

namespace KeySwitcher.Core.Config;

/// <summary>
/// Каталоги приложения. Portable-режим: если рядом с exe лежит файл
/// <c>portable.txt</c>, данные храним в <c>.\data</c>; иначе —
/// <c>%APPDATA%\KeySwitcher</c>.
/// </summary>
public static class AppPaths
{
    public const string ProductFolderName = "KeySwitcher";

    public static string BaseDirectory => AppContext.BaseDirectory;

    /// <summary>
    /// Checked on every access, so adding or removing portable.txt while running moves all paths.
    /// </summary>
    public static bool IsPortable =>
        File.Exists(Path.Combine(BaseDirectory, "portable.txt"));

    public static string DataRoot => IsPortable
        ? Path.Combine(BaseDirectory, "data")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ProductFolderName);

    public static string LogsDirectory => Path.Combine(DataRoot, "logs");
    public static string CacheDirectory => Path.Combine(DataRoot, "cache");
    public static string SettingsFile => Path.Combine(DataRoot, "settings.json");

    /// <summary>
    /// The login is used as a folder name unchanged.
    /// </summary>
    public static string ProfileDirectory(string login) => Path.Combine(CacheDirectory, login);

    /// <summary>Создаёт каталоги, если их нет. Возвращает путь (удобно для цепочек).</summary>
    public static string EnsureDirectory(string path)
    {
        // CreateDirectory does nothing if the folder exists, so this is safe to call on every
        // write.
        Directory.CreateDirectory(path);
        return path;
    }
}

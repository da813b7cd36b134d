/*
 * Keeps a local copy of the settings and of each profile's cached documents under one root folder:
 * settings.json sits at the root, and replacements.json, profile.json and sync_state.json sit in
 * cache/<login>. Every save goes through WriteAtomic, which writes a .tmp file beside the target
 * and then swaps it over the target. Loads never throw. A missing or unreadable file gives default
 * settings, a fresh sync state, or null for the profile documents, so callers treat null as
 * nothing cached. Only settings access is serialized by a lock; the per-profile files are read and
 * written without one.
 */
using System.Text;
using KeySwitcher.Core.Config;
using KeySwitcher.Core.Logging;
using KeySwitcher.Core.Models;

namespace KeySwitcher.Core.Storage;

/// <summary>
/// Локальный кэш справочника и настроек. Облако — источник истины, кэш нужен для
/// офлайна: последний сохранённый replacements.json продолжает работать без сети.
/// </summary>
public sealed class LocalStore
{
    /// <summary>
    /// Guards settings.json within this instance only; two LocalStore objects on the same root do
    /// not share it.
    /// </summary>
    private readonly object _settingsLock = new();

    /// <summary>
    /// Creates the root and its cache subfolder up front, so later path building and
    /// ListCachedProfiles find them. A null root falls back to AppPaths.DataRoot.
    /// </summary>
    public LocalStore(string? root = null)
    {
        Root = root ?? AppPaths.DataRoot;
        AppPaths.EnsureDirectory(Root);
        AppPaths.EnsureDirectory(Path.Combine(Root, "cache"));
    }

    public string Root { get; }

    private string SettingsPath => Path.Combine(Root, "settings.json");

    /// <summary>
    /// The login becomes a folder name exactly as given, with no further checks here.
    /// </summary>
    private string ProfileDir(string login) => Path.Combine(Root, "cache", login);

    // ------------------------------------------------------------ settings.json

    public AppSettings LoadSettings()
    {
        lock (_settingsLock)
        {
            try
            {
                // A missing file is the normal first-run case, so it returns defaults without
                // logging.
                if (!File.Exists(SettingsPath))
                {
                    return AppSettings.CreateDefault();
                }
                var text = File.ReadAllText(SettingsPath, Encoding.UTF8);
                // A body that is the JSON literal null also falls back to defaults. Loaded
                // settings are normalized here, as saved ones are in SaveSettings.
                var settings = Json.Deserialize<AppSettings>(text) ?? AppSettings.CreateDefault();
                settings.Normalize();
                return settings;
            }
            catch (Exception ex)
            {
                // Any read or parse error is logged and hidden behind defaults; the next
                // SaveSettings then overwrites the unreadable file.
                Log.Error("Не удалось прочитать settings.json, использую значения по умолчанию", ex);
                return AppSettings.CreateDefault();
            }
        }
    }

    public void SaveSettings(AppSettings settings)
    {
        lock (_settingsLock)
        {
            // Normalize changes the caller's object before it is serialized.
            settings.Normalize();
            WriteAtomic(SettingsPath, Json.Serialize(settings));
        }
    }

    // ------------------------------------------------------------ кэш профиля

    public ReplacementsFile? LoadReplacements(string login)
    {
        var path = Path.Combine(ProfileDir(login), "replacements.json");
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }
            var file = Json.Deserialize<ReplacementsFile>(File.ReadAllText(path, Encoding.UTF8));
            // Passes the login to the same ReplacementsFile.Upgrade call that S3SyncService makes
            // on downloaded files, so cached and cloud copies take one path.
            return file is null ? null : ReplacementsFile.Upgrade(file, login);
        }
        catch (Exception ex)
        {
            Log.Error($"Не удалось прочитать локальный кэш replacements.json для '{login}'", ex);
            return null;
        }
    }

    public void SaveReplacements(string login, ReplacementsFile file)
    {
        // EnsureDirectory returns the folder to write into, creating it on the first save for a
        // new login.
        var dir = AppPaths.EnsureDirectory(ProfileDir(login));
        WriteAtomic(Path.Combine(dir, "replacements.json"), Json.Serialize(file));
    }

    public ProfileDocument? LoadProfile(string login)
    {
        var path = Path.Combine(ProfileDir(login), "profile.json");
        try
        {
            // Unlike LoadReplacements, the profile is returned as parsed, with no Upgrade step.
            return File.Exists(path)
                ? Json.Deserialize<ProfileDocument>(File.ReadAllText(path, Encoding.UTF8))
                : null;
        }
        catch (Exception ex)
        {
            Log.Error($"Не удалось прочитать локальный profile.json для '{login}'", ex);
            return null;
        }
    }

    public void SaveProfile(string login, ProfileDocument profile)
    {
        var dir = AppPaths.EnsureDirectory(ProfileDir(login));
        WriteAtomic(Path.Combine(dir, "profile.json"), Json.Serialize(profile));
    }

    // ------------------------------------------------------------ состояние синхронизации

    public SyncStateFile LoadSyncState(string login)
    {
        var path = Path.Combine(ProfileDir(login), "sync_state.json");
        try
        {
            if (!File.Exists(path))
            {
                // Sync state is never null: a missing file, a literal null body or any read error
                // gives a fresh SyncStateFile, and the errors are not logged.
                return new SyncStateFile();
            }
            var text = File.ReadAllText(path, Encoding.UTF8);
            return Json.Deserialize<SyncStateFile>(text) ?? new SyncStateFile();
        }
        catch
        {
            return new SyncStateFile();
        }
    }

    public void SaveSyncState(string login, SyncStateFile state)
    {
        var dir = AppPaths.EnsureDirectory(ProfileDir(login));
        WriteAtomic(Path.Combine(dir, "sync_state.json"), Json.Serialize(state));
    }

    /// <summary>Профили, известные этой установке (есть локальный кэш).</summary>
    public IEnumerable<string> ListCachedProfiles()
    {
        // Enumerated lazily as the caller iterates. A folder counts as a profile only when it
        // holds profile.json, so one with only replacements.json or sync_state.json is skipped.
        var root = Path.Combine(Root, "cache");
        if (!Directory.Exists(root))
        {
            yield break;
        }
        foreach (var dir in Directory.EnumerateDirectories(root))
        {
            var name = Path.GetFileName(dir);
            if (!string.IsNullOrEmpty(name) && File.Exists(Path.Combine(dir, "profile.json")))
            {
                yield return name;
            }
        }
    }

    // ------------------------------------------------------------ запись файлов

    public static void WriteAtomic(string path, string content)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
        {
            AppPaths.EnsureDirectory(dir);
        }

        // For settings.json the temporary file is settings.json.tmp beside it; a leftover from an
        // interrupted save is overwritten by the next write.
        var tmp = path + ".tmp";
        // Written as UTF-8 without a byte order mark.
        File.WriteAllText(tmp, content, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        if (File.Exists(path))
        {
            try
            {
                // Replace moves the finished temp file over the existing target, so the target
                // itself is never written in place.
                File.Replace(tmp, path, destinationBackupFileName: null);
                return;
            }
            catch (IOException)
            {
                // замена не удалась — перепишем прямо
            }
        }
        // Reached when the target did not exist or when Replace raised an IOException; Move with
        // overwrite puts the temp file at the target in either case.
        File.Move(tmp, path, overwrite: true);
    }
}

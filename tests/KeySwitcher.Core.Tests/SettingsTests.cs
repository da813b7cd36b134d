using KeySwitcher.Core.Config;
using KeySwitcher.Core.Models;
using KeySwitcher.Core.Services;
using KeySwitcher.Core.Storage;
using Xunit;

namespace KeySwitcher.Core.Tests;

public sealed class SettingsTests
{
    [Fact]
    public void SettingsAreSavedAndLoadedNormalized()
    {
        using var dir = new TempDir();
        var store = new LocalStore(dir.Path);
        // With no settings file yet, defaults come back, including a 15-minute sync interval.
        Assert.Equal(15, store.LoadSettings().SyncIntervalMinutes);

        var settings = AppSettings.CreateDefault();
        settings.Theme = "Dark";
        settings.LastLogin = "ivan";
        settings.AppExceptions.Add(new AppExceptionRule { ProcessName = "keepass.exe" });
        settings.Cloud.Bucket = "team";
        store.SaveSettings(settings);

        // A new LocalStore over the same folder shows the values round-trip through the file.
        var loaded = new LocalStore(dir.Path).LoadSettings();
        Assert.Equal("Dark", loaded.Theme);
        Assert.Equal("ivan", loaded.LastLogin);
        Assert.Equal("keepass.exe", loaded.AppExceptions.Single().ProcessName);
        // Setting only the bucket is enough for Cloud to stop being IsEmpty.
        Assert.False(loaded.Cloud.IsEmpty);

        // Every value here is out of range, unknown or null. Loading must repair them rather than
        // fail.
        File.WriteAllText(Path.Combine(dir.Path, "settings.json"),
            """{ "syncIntervalMinutes": 0, "timeoutMs": 5000, "theme": "Pink", "insertMethod": "Telepathy", "terminators": null, "appExceptions": null, "cloud": null }""");
        var repaired = store.LoadSettings();
        // A zero interval falls back to 15, and 5000 ms is brought into 100–2000. An unknown theme
        // or insert method falls back to System or SendInput, and null lists and cloud become
        // empty.
        Assert.Equal(15, repaired.SyncIntervalMinutes);
        Assert.InRange(repaired.TimeoutMs, 100, 2000);
        Assert.Equal("System", repaired.Theme);
        Assert.Equal("SendInput", repaired.InsertMethod);
        Assert.NotEmpty(repaired.Terminators);
        Assert.Empty(repaired.AppExceptions);
        Assert.True(repaired.Cloud.IsEmpty);
    }

    [Fact]
    public void ReplacementsCacheKeepsRulesPerLogin()
    {
        using var dir = new TempDir();
        var store = new LocalStore(dir.Path);
        // A login with nothing cached gives null, not an empty file.
        Assert.Null(store.LoadReplacements("ivan"));

        var file = ReplacementsFile.CreateEmpty("ivan");
        file.Version = 3;
        file.Replacements.Add(new Replacement { Trigger = "brb", Phrase = "сейчас вернусь", CaseSensitive = true });
        store.SaveReplacements("ivan", file);

        var loaded = store.LoadReplacements("ivan")!;
        Assert.Equal(3, loaded.Version);
        var rule = loaded.Replacements.Single();
        Assert.Equal(file.Replacements[0].Id, rule.Id);
        // Only CaseSensitive was set, so WordBoundary and Enabled load as their true defaults.
        Assert.True(rule.CaseSensitive && rule.WordBoundary && rule.Enabled);
        // The cache is per login, so another login sees nothing.
        Assert.Null(store.LoadReplacements("petr"));
    }

    [Fact]
    public void CloudOptionsTakeSettingsOverEnvOverDefaults()
    {
        // These variables are process-wide, and the finally block clears them so other tests never
        // see them.
        Environment.SetEnvironmentVariable("MINIO_ENDPOINT", "minio.env.test:9000");
        Environment.SetEnvironmentVariable("MINIO_BUCKET", "env-bucket");
        Environment.SetEnvironmentVariable("MINIO_ACCESS_KEY", "env-access");
        Environment.SetEnvironmentVariable("MINIO_SECRET_KEY", "env-secret");
        try
        {
            var settings = AppSettings.CreateDefault();
            settings.Cloud.Bucket = "settings-bucket";
            var options = S3Options.Load(settings);
            Assert.Equal("https://minio.env.test:9000", options.Endpoint);
            // A bucket in settings beats MINIO_BUCKET. Unset settings fall back to the
            // environment, and Prefix to its default.
            Assert.Equal("settings-bucket", options.Bucket);
            Assert.Equal("env-access", options.AccessKey);
            Assert.Equal("support/tools/KeySwitcher", options.Prefix);
            Assert.True(options.IsConfigured);
            // A secret passed to Load overrides the one from the environment.
            Assert.Equal("typed", S3Options.Load(settings, "typed").SecretKey);
        }
        finally
        {
            foreach (var key in new[] { "MINIO_ENDPOINT", "MINIO_BUCKET", "MINIO_ACCESS_KEY", "MINIO_SECRET_KEY" })
                Environment.SetEnvironmentVariable(key, null);
        }
    }

    [Fact]
    public void ExcludedProgramsMatchByNamePathAndClass()
    {
        var rules = new[]
        {
            new AppExceptionRule { ProcessName = "KeePass*.exe" },
            new AppExceptionRule { Path = @"C:\Games\" },
            new AppExceptionRule { ProcessName = "cmd.exe", WindowClass = "ConsoleWindowClass" },
            new AppExceptionRule { ProcessName = "word.exe", Enabled = false },
            new AppExceptionRule(),
        };
        bool Excluded(string name, string? path = null, string? cls = null) =>
            AppExceptionMatcher.IsExcluded(rules, new ProcessInfo(42, name, path, cls, null));

        // A wildcard in ProcessName matches, ignoring case.
        Assert.True(Excluded("keepassxc.exe"));
        // The Path rule matches as a prefix, ignoring case.
        Assert.True(Excluded("game.exe", @"C:\games\x\game.exe"));
        Assert.True(Excluded("cmd.exe", null, "ConsoleWindowClass"));
        // A rule naming both process and window class needs both to match.
        Assert.False(Excluded("cmd.exe", null, "Other"));
        Assert.False(Excluded("word.exe"));
        Assert.False(Excluded("notepad.exe", @"C:\Windows\notepad.exe"));
        // The empty rule matches nothing, not even the unknown process.
        Assert.False(AppExceptionMatcher.IsExcluded(rules, ProcessInfo.Unknown));
    }
}

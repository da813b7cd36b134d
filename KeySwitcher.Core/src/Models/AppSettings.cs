using System.Text.Json.Serialization;

namespace KeySwitcher.Core.Models;

/// <summary>settings.json: настройки этой установки.</summary>
public sealed class AppSettings
{
    public const string DefaultHotkey = "Ctrl+Shift+F10";
    public const string DefaultLayoutHotkey = "Pause";
    public const int DefaultSyncIntervalMinutes = 15;
    public const int DefaultTimeoutMs = 1000;

    /// <summary>
    /// Array Contains compares ordinally and case-sensitively, so "dark" is reset to "System" by
    /// Normalize.
    /// </summary>
    private static readonly string[] Themes = { "System", "Light", "Dark" };
    private static readonly string[] InsertMethods = { "SendInput", "ClipboardCtrlV", "ClipboardShiftInsert" };

    [JsonPropertyName("terminators")]
    public List<string> Terminators { get; set; } = Engine.Terminators.Defaults.ToList();

    [JsonPropertyName("timeoutEnabled")]
    public bool TimeoutEnabled { get; set; }

    /// <summary>
    /// The 100..2000 range is enforced only by Normalize, not by the setter.
    /// </summary>
    [JsonPropertyName("timeoutMs")]
    public int TimeoutMs { get; set; } = DefaultTimeoutMs;

    [JsonPropertyName("hotkey")]
    public string Hotkey { get; set; } = DefaultHotkey;

    [JsonPropertyName("layoutHotkey")]
    public string LayoutHotkey { get; set; } = DefaultLayoutHotkey;

    [JsonPropertyName("insertMethod")]
    public string InsertMethod { get; set; } = "SendInput";

    [JsonPropertyName("detectPasswordFields")]
    public bool DetectPasswordFields { get; set; } = true;

    /// <summary>
    /// Normalize keeps this within 1..1440; SyncCoordinator additionally starts no timer when it is
    /// zero or less.
    /// </summary>
    [JsonPropertyName("syncIntervalMinutes")]
    public int SyncIntervalMinutes { get; set; } = DefaultSyncIntervalMinutes;

    [JsonPropertyName("syncAppExceptions")]
    public bool SyncAppExceptions { get; set; } = true;

    [JsonPropertyName("theme")]
    public string Theme { get; set; } = "System";

    [JsonPropertyName("startWithWindows")]
    public bool StartWithWindows { get; set; }

    [JsonPropertyName("startMinimized")]
    public bool StartMinimized { get; set; }

    [JsonPropertyName("checkUpdates")]
    public bool CheckUpdates { get; set; } = true;

    [JsonPropertyName("lastUpdateCheck")]
    public DateTimeOffset? LastUpdateCheck { get; set; }

    [JsonPropertyName("guestMode")]
    public bool GuestMode { get; set; }

    [JsonPropertyName("lastLogin")]
    public string? LastLogin { get; set; }

    [JsonPropertyName("rememberLogin")]
    public bool RememberLogin { get; set; }

    [JsonPropertyName("appExceptions")]
    public List<AppExceptionRule> AppExceptions { get; set; } = new();

    [JsonPropertyName("cloud")]
    public CloudSettings Cloud { get; set; } = new();

    /// <summary>
    /// Normalize is not called because every default is already within range.
    /// </summary>
    public static AppSettings CreateDefault() => new();

    /// <summary>Пустые списки вместо null; значения вне диапазонов окна настроек — по умолчанию.</summary>
    public void Normalize()
    {
        // ??= only repairs a JSON null; an empty list is kept, which leaves no terminators
        // enabled.
        Terminators ??= Engine.Terminators.Defaults.ToList();
        AppExceptions ??= new List<AppExceptionRule>();
        Cloud ??= new CloudSettings();
        // For example, 0 or 2000 becomes 15.
        if (SyncIntervalMinutes is < 1 or > 1440) SyncIntervalMinutes = DefaultSyncIntervalMinutes;
        if (TimeoutMs is < 100 or > 2000) TimeoutMs = DefaultTimeoutMs;
        if (!Themes.Contains(Theme)) Theme = Themes[0];
        if (!InsertMethods.Contains(InsertMethod)) InsertMethod = InsertMethods[0];
        if (string.IsNullOrWhiteSpace(Hotkey)) Hotkey = DefaultHotkey;
        if (string.IsNullOrWhiteSpace(LayoutHotkey)) LayoutHotkey = DefaultLayoutHotkey;
    }
}

/// <summary>Блок "cloud" в settings.json. Секрет здесь не хранится (он в .env или DPAPI).</summary>
public sealed class CloudSettings
{
    [JsonPropertyName("endpoint")]
    public string? Endpoint { get; set; }

    [JsonPropertyName("bucket")]
    public string? Bucket { get; set; }

    [JsonPropertyName("prefix")]
    public string? Prefix { get; set; }

    [JsonPropertyName("accessKey")]
    public string? AccessKey { get; set; }

    [JsonPropertyName("region")]
    public string? Region { get; set; }

    /// <summary>
    /// Null means "not set in settings" and lets Load take the env value; any number given here
    /// wins and is not clamped.
    /// </summary>
    [JsonPropertyName("timeoutSeconds")]
    public int? TimeoutSeconds { get; set; }

    /// <summary>
    /// Nullable so that an explicit false in settings still overrides an env value of true.
    /// </summary>
    [JsonPropertyName("forcePathStyle")]
    public bool? ForcePathStyle { get; set; }

    /// <summary>Ни одно поле не задано: всё берётся из .env.</summary>
    [JsonIgnore]
    public bool IsEmpty =>
        string.IsNullOrWhiteSpace(Endpoint) && string.IsNullOrWhiteSpace(Bucket) && string.IsNullOrWhiteSpace(Prefix)
        && string.IsNullOrWhiteSpace(AccessKey) && string.IsNullOrWhiteSpace(Region)
        && TimeoutSeconds is null && ForcePathStyle is null;
}

/*
 * Holds connection settings for an S3-compatible store and builds object keys under a configured
 * prefix. Load fills each field from the settings' cloud section first, then from environment
 * values read through EnvLoader, then from built-in defaults. The secret is taken only from an
 * override or the environment. IsConfigured tells callers whether the four required values are all
 * present, and Fingerprint changes whenever any setting changes.
 */
using KeySwitcher.Core.Models;

namespace KeySwitcher.Core.Config;

/// <summary>S3-совместимое облако. Секрет — только в <c>.env</c> или временном override, не в JSON.</summary>
public sealed class S3Options
{
    public string Endpoint { get; init; } = "s3.storage.example";
    public string Bucket { get; init; } = "keyswitcher";
    public string Prefix { get; init; } = "support/tools/KeySwitcher";
    public string AccessKey { get; init; } = string.Empty;
    public string SecretKey { get; init; } = string.Empty;
    public string Region { get; init; } = "us-east-1";
    public bool ForcePathStyle { get; init; } = true;
    /// <summary>
    /// Load clamps only an environment-supplied timeout, to 1–300, while WithTimeout clamps to
    /// 1–3600; a value from settings is used as given.
    /// </summary>
    public int TimeoutSeconds { get; init; } = 15;

    /// <summary>Есть ли рабочие ключи (endpoint+bucket+access+secret).</summary>
    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(Endpoint) && !string.IsNullOrWhiteSpace(Bucket)
        && !string.IsNullOrWhiteSpace(AccessKey) && !string.IsNullOrWhiteSpace(SecretKey);

    /// <summary>Ключ объекта пользователя: <c>{prefix}/{login}/{fileName}</c>.</summary>
    public string KeyFor(string login, string fileName)
    {
        // Slashes are trimmed from both ends of the prefix so the join never doubles them: prefix
        // "/a/b/", login "u" and file "p.json" give "a/b/u/p.json", and an empty prefix gives
        // "u/p.json".
        var pre = (Prefix ?? string.Empty).Trim('/');
        return string.IsNullOrEmpty(pre) ? $"{login}/{fileName}" : $"{pre}/{login}/{fileName}";
    }

    /// <summary>Ключ относительно префикса (для списков профилей/логов в облаке).</summary>
    public string KeyForPrefixRelative(string relative)
    {
        var pre = (Prefix ?? string.Empty).Trim('/');
        // A leading slash is dropped to avoid "//" at the join; a null relative becomes empty and
        // yields just the prefix.
        relative = (relative ?? string.Empty).TrimStart('/');
        return string.IsNullOrEmpty(pre) ? relative : $"{pre}/{relative}";
    }

    /// <summary>
    /// Returns a copy with only the timeout changed, because init-only properties cannot be
    /// reassigned after construction.
    /// </summary>
    public S3Options WithTimeout(int seconds) => new()
    {
        Endpoint = Endpoint, Bucket = Bucket, Prefix = Prefix,
        AccessKey = AccessKey, SecretKey = SecretKey, Region = Region,
        ForcePathStyle = ForcePathStyle, TimeoutSeconds = Math.Clamp(seconds, 1, 3600),
    };

    /// <summary>Отпечаток настроек: меняется при смене бакета/кредов.</summary>
    public string Fingerprint()
        => $"{Endpoint}|{Bucket}|{Prefix}|{AccessKey}|{SecretKey}|{Region}|{ForcePathStyle}|{TimeoutSeconds}";

    /// <summary>
    /// Источник истины — <c>settings.json → "cloud"</c> (главный, поверх всего). Пустые поля
    /// добирают <c>.env</c> → константы. Секрет — из <c>.env</c>/env vars (не JSON) либо временный
    /// override, если ввели прямо в UI.
    /// </summary>
    public static S3Options Load(AppSettings? settings = null, string? secretOverride = null)
    {
        var cloud = settings?.Cloud;
        // Unlike the secret, the access key may come from the settings JSON; MINIO names win over
        // AWS names, and an empty result leaves IsConfigured false.
        var access = Coalesce(cloud?.AccessKey,
            EnvLoader.Get("MINIO_ACCESS_KEY") ?? EnvLoader.Get("AWS_ACCESS_KEY_ID"), "");
        // Секрет: введённый в UI временный override (не в файле) > env.
        var secret = !string.IsNullOrWhiteSpace(secretOverride)
            ? secretOverride.Trim()
            : (EnvLoader.Get("MINIO_SECRET_KEY") ?? EnvLoader.Get("AWS_SECRET_ACCESS_KEY") ?? "").Trim();
        // Strings use Coalesce order, while ForcePathStyle and TimeoutSeconds use ??, so a
        // settings value of false or any number beats the environment.
        return new S3Options
        {
            Endpoint = NormalizeEndpoint(Coalesce(cloud?.Endpoint, EnvLoader.Get("MINIO_ENDPOINT"), "s3.storage.example")),
            Bucket = Coalesce(cloud?.Bucket, EnvLoader.Get("MINIO_BUCKET"), "keyswitcher"),
            Prefix = Coalesce(cloud?.Prefix, EnvLoader.Get("MINIO_PREFIX"), "support/tools/KeySwitcher").Trim('/'),
            AccessKey = access,
            SecretKey = secret,
            Region = Coalesce(cloud?.Region, EnvLoader.Get("MINIO_REGION"), "us-east-1"),
            ForcePathStyle = cloud?.ForcePathStyle ?? ParseBool(EnvLoader.Get("MINIO_FORCE_PATH_STYLE"), true),
            TimeoutSeconds = cloud?.TimeoutSeconds ?? ParseInt(EnvLoader.Get("MINIO_TIMEOUT_SECONDS"), 15),
        };
    }

    /// <summary>Настройки → env → fallback; пусто для всех = пусто (синк пропускается).</summary>
    internal static string Coalesce(string? uiValue, string? envValue, string fallback)
    {
        // Whitespace-only values count as missing and fall through to the next source; the chosen
        // value is trimmed, but the fallback is returned unchanged.
        if (!string.IsNullOrWhiteSpace(uiValue)) return uiValue.Trim();
        if (!string.IsNullOrWhiteSpace(envValue)) return envValue.Trim();
        return fallback;
    }

    public static string NormalizeEndpoint(string value)
    {
        value = (value ?? string.Empty).Trim();
        if (value.Length == 0) return "https://s3.storage.example";
        if (!value.Contains("://", StringComparison.Ordinal)) value = "https://" + value;
        return value.TrimEnd('/');
    }

    private static bool ParseBool(string? value, bool fallback)
        => bool.TryParse(value, out var r) ? r : fallback;
    /// <summary>
    /// Missing or unparsable input returns the fallback; parsed values are clamped, so "0" gives 1
    /// and "900" gives 300.
    /// </summary>
    private static int ParseInt(string? value, int fallback)
        => int.TryParse(value, out var r) ? Math.Clamp(r, 1, 300) : fallback;
}

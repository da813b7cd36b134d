using System.Text.Json.Serialization;

namespace KeySwitcher.Core.Updates
{
    /// <summary>
    /// Манифест обновлений. Лежит в облаке по ключу <c>_updates/version.json</c>
    /// (рядом с конфигурацией и профилями), формат и имена полей не меняем без
    /// причины — старые сборки читают этот же файл.
    /// </summary>
    public sealed class UpdateManifest
    {
        /// <summary>
        /// CheckAsync refuses manifests whose schema_version is above this. Raise it only for
        /// changes older builds cannot read.
        /// </summary>
        public const int CurrentSchemaVersion = 1;

        [JsonPropertyName("schema_version")]
        public int SchemaVersion { get; set; } = CurrentSchemaVersion;

        /// <summary>
        /// A manifest without "version" reads as 0.0.0, which is never newer than a running build.
        /// </summary>
        [JsonPropertyName("version")]
        public string Version { get; set; } = "0.0.0";

        [JsonPropertyName("notes")]
        public string? Notes { get; set; }

        /// <summary>
        /// A manifest without published_at gets the time it was parsed, not its publication time.
        /// </summary>
        [JsonPropertyName("published_at")]
        public DateTimeOffset PublishedAt { get; set; } = DateTimeOffset.UtcNow;

        /// <summary>Ключ установщика S3 (например <c>releases/KeySwitcher-Setup-1.1.0.exe</c>).</summary>
        [JsonPropertyName("file")]
        public string? File { get; set; }

        [JsonPropertyName("sha256")]
        public string? Sha256 { get; set; }

        [JsonPropertyName("size")]
        public long? Size { get; set; }
    }
}

/*
 * Checks for and downloads application updates through the injected S3SyncService, the only state
 * the class holds. CheckAsync reads the manifest text under the configured prefix, parses it with
 * the shared Json options and rejects it step by step. It compares the manifest version with the
 * running one after normalizing both, and only a strictly newer version yields an UpdateInfo.
 * DownloadInstallerAsync takes that UpdateInfo, stores the installer in a temp folder and verifies
 * it with ComputeSha256 when a hash is given. ManifestJson produces the text to publish.
 */
using System.Security.Cryptography;
using KeySwitcher.Core.Logging;
using KeySwitcher.Core.Sync;

namespace KeySwitcher.Core.Updates
{
    /// <summary>
    /// Манифест обновлений и скачивание установщика из общего облака.
    ///
    /// Сервер — обычный S3 MinIO: в бакете лежит <c>_updates/version.json</c>
    /// и сами сборки. Приложение читает манифест и сравнивает версию.
    /// </summary>
    public sealed class UpdateService
    {
        public const string ManifestRelativePath = "_updates/version.json";

        private readonly S3SyncService _s3;

        public UpdateService(S3SyncService s3) => _s3 = s3;

        /// <summary>
        /// Recomputed on every access, so it always follows the current prefix in the S3 options.
        /// </summary>
        public string ManifestKey => _s3.Options.KeyForPrefixRelative(ManifestRelativePath);

        public async Task<UpdateCheckResult> CheckAsync(Version current, CancellationToken ct = default)
        {
            // Returns before any network call when storage is not set up.
            if (!_s3.IsConfigured)
            {
                return UpdateCheckResult.None("Обновления недоступны: MinIO не настроен.");
            }

            var text = await _s3.GetTextAsync(ManifestKey, ct).ConfigureAwait(false);
            // Empty or whitespace-only text counts as "no manifest published".
            if (string.IsNullOrWhiteSpace(text))
            {
                return UpdateCheckResult.None("Манифест обновлений не найден (обновлений не публиковалось).");
            }

            UpdateManifest? manifest;
            // Parse errors are logged and turned into a None result, so malformed JSON never
            // reaches the caller as an exception.
            try
            {
                manifest = Json.Deserialize<UpdateManifest>(text);
            }
            catch (Exception ex)
            {
                Log.Warn("Некорректный манифест обновлений: " + ex.Message);
                return UpdateCheckResult.None("Некорректный манифест обновлений.");
            }

            // Version.TryParse needs two to four numeric parts: "1.2" and "1.2.0" parse, but "1"
            // and "v1.2.0" do not.
            if (manifest is null || !Version.TryParse(manifest.Version, out var remote))
            {
                return UpdateCheckResult.None("Некорректная версия в манифесте обновлений.");
            }

            // Manifests from a newer schema are refused; equal or older schema numbers are
            // accepted.
            if (manifest.SchemaVersion > UpdateManifest.CurrentSchemaVersion)
            {
                return UpdateCheckResult.None("Манифест обновлений новее, чем поддерживает приложение.");
            }

            var currentNorm = Normalize(current);
            var remoteNorm = Normalize(remote);
            // An equal or older remote version means the app is up to date.
            if (remoteNorm <= currentNorm)
            {
                return UpdateCheckResult.None("У вас актуальная версия " + Format(currentNorm) + ".");
            }

            // The version is stored normalized, while VersionText keeps the manifest string as
            // written. A blank file becomes null, and DownloadInstallerAsync rejects it.
            var info = new UpdateInfo(
                remoteNorm,
                manifest.Version,
                manifest.Notes,
                manifest.PublishedAt,
                string.IsNullOrWhiteSpace(manifest.File) ? null : manifest.File,
                manifest.Sha256,
                manifest.Size);
            Log.Info($"Доступно обновление {info.VersionText} (текущая {Format(currentNorm)})");
            return UpdateCheckResult.Found(info, "Доступна новая версия " + info.VersionText + ".");
        }

        /// <summary>
        /// Скачивает установщик во временную папку и возвращает путь к нему.
        /// </summary>
        public async Task<string> DownloadInstallerAsync(UpdateInfo update, IProgress<double>? progress = null, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(update.FileKey))
            {
                throw new InvalidOperationException("В манифесте обновления не указан файл установщика.");
            }

            var key = _s3.Options.KeyForPrefixRelative(update.FileKey);
            // Backslashes become '/' so the last segment is found on any OS, for example
            // "releases\Setup.exe" gives "Setup.exe". A key ending in '/' gives an empty name, and
            // the fallback is used.
            var fileName = Path.GetFileName(update.FileKey.Replace('\\', '/'));
            if (string.IsNullOrWhiteSpace(fileName))
            {
                fileName = "KeySwitcher-Setup-" + update.VersionText + ".exe";
            }

            // Each version gets its own subfolder, named by the manifest's version text.
            var dir = Path.Combine(Path.GetTempPath(), "KeySwitcher-update", update.VersionText);
            Directory.CreateDirectory(dir);
            var target = Path.Combine(dir, fileName);

            Log.Info("Скачивание обновления " + update.VersionText + ": " + key);
            await _s3.DownloadToFileAsync(key, target, progress, ct).ConfigureAwait(false);

            // Verification runs only when the manifest has a hash. The comparison ignores case
            // because ComputeSha256 returns lowercase hex.
            if (!string.IsNullOrWhiteSpace(update.Sha256))
            {
                var hash = ComputeSha256(target);
                if (!string.Equals(hash, update.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    // A failed delete is ignored so that the checksum error is what the caller
                    // sees.
                    try { File.Delete(target); } catch { /* best effort */ }
                    throw new InvalidDataException("Контрольная сумма установщика не совпала. Скачивание отменено.");
                }
                Log.Info("SHA-256 установщика проверен");
            }

            return target;
        }

        public static string ComputeSha256(string path)
        {
            using var fs = File.OpenRead(path);
            // Reads the whole stream and returns 64 lowercase hex characters.
            return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
        }

        /// <summary>Версия без нулевого ревизионного хвоста: 1.1.0.0 показываем как 1.1.0.</summary>
        public static string Format(Version version)
        {
            return version.Revision <= 0 ? version.ToString(3) : version.ToString();
        }

        /// <summary>Нормализует до 4 компонент, чтобы сравнение было стабильным.</summary>
        public static Version Normalize(Version version)
        {
            // Math.Max maps undefined (-1) parts to 0, so every result has all four parts.
            return new Version(
                Math.Max(0, version.Major),
                Math.Max(0, version.Minor),
                Math.Max(0, version.Build),
                Math.Max(0, version.Revision));
        }

        /// <summary>
        /// SchemaVersion keeps its default (the current schema) and PublishedAt is the moment of
        /// the call. Field names come from the manifest's JsonPropertyName attributes.
        /// </summary>
        public static string ManifestJson(string version, string? file, string? sha256, long? size, string? notes)
        {
            return Json.Serialize(new UpdateManifest
            {
                Version = version,
                File = file,
                Sha256 = sha256,
                Size = size,
                Notes = notes,
                PublishedAt = DateTimeOffset.UtcNow,
            });
        }
    }
}

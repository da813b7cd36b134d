/*
 * Reads and writes a profile's JSON documents and other objects in one S3-compatible bucket.
 * Per-login keys are built by S3Options.KeyFor from the login and file name. Every network call
 * except ProbeAsync goes through WithRetryAsync, which runs the request up to four times with
 * growing delays and, for reads, turns a not-found answer into null. The client and options are
 * shared state: Reconfigure swaps both, and each attempt reads them when it runs. The SDK's own
 * retries are switched off, so only WithRetryAsync decides when to repeat.
 */
using System.Net;
using System.Text;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using KeySwitcher.Core.Config;
using KeySwitcher.Core.Logging;
using KeySwitcher.Core.Models;

namespace KeySwitcher.Core.Sync;

/// <summary>
/// Клиент S3/MinIO. Любая сетевая операция повторяется с
/// увеличивающейся задержкой.
/// </summary>
public sealed class S3SyncService : IDisposable
{
    /// <summary>
    /// Counts all tries, the first one included. If every try fails, the delays in WithRetryAsync
    /// add up to about 6.0 to 6.8 seconds before the last error is thrown.
    /// </summary>
    private const int MaxAttempts = 4;

    /// <summary>
    /// Always set by the constructor; the operations dereference it with !, and Dispose and
    /// Reconfigure use ?.
    /// </summary>
    private AmazonS3Client? _client;
    /// <summary>
    /// Read on every attempt for the bucket and keys, so after Reconfigure later attempts go to the
    /// new target.
    /// </summary>
    private S3Options _options;

    public S3SyncService(S3Options options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _client = CreateClient(options);
    }

    private static AmazonS3Client CreateClient(S3Options options)
    {
        // Timeout bounds each single attempt, not the whole retried operation. UseHttp follows the
        // endpoint's scheme.
        var config = new AmazonS3Config
        {
            ServiceURL = options.Endpoint,
            ForcePathStyle = options.ForcePathStyle,
            AuthenticationRegion = options.Region,
            UseHttp = options.Endpoint.StartsWith("http://", StringComparison.OrdinalIgnoreCase),
            Timeout = TimeSpan.FromSeconds(options.TimeoutSeconds),
            // повторами управляет сервис
            MaxErrorRetry = 0
        };
        var credentials = new BasicAWSCredentials(options.AccessKey, options.SecretKey);
        return new AmazonS3Client(credentials, config);
    }

    /// <summary>
    /// Переключает клиент при смене хаба/ключей без перезапуска.
    /// </summary>
    public void Reconfigure(S3Options options)
    {
        ArgumentNullException.ThrowIfNull(options);
        var old = _client;
        // The new client is built before the old one is released, so if CreateClient throws, the
        // service keeps its previous client and options.
        _client = CreateClient(options);
        _options = options;
        try
        {
            // Errors from disposing the old client are ignored, so the switch completes.
            old?.Dispose();
        }
        catch
        {
        }
        Log.Info($"S3 клиент переконфигурирован: {options.Endpoint}/{options.Bucket}/{options.Prefix}");
    }

    public S3Options Options => _options;

    public bool IsConfigured => _options.IsConfigured;

    public string KeyFor(string login, string fileName) => _options.KeyFor(login, fileName);

    // ------------------------------------------------------------ replacements.json

    /// <summary>null — объекта нет в облаке (для профиля это нормальное состояние).</summary>
    public async Task<ReplacementsFile?> GetReplacementsAsync(string login, CancellationToken ct = default)
    {
        var key = KeyFor(login, "replacements.json");

        // With isNotFoundNull set, a missing object returns null instead of an error. A body that
        // parses to null also returns null.
        return await WithRetryAsync(
            $"GET {key}",
            async token =>
            {
                // _client and _options are read inside the lambda, so a retry after Reconfigure
                // uses the new client and bucket.
                var response = await _client!.GetObjectAsync(_options.Bucket, key, token)
                    .ConfigureAwait(false);
                await using var stream = response.ResponseStream;
                // The reader honours a byte order mark if the stored body has one, so bodies saved
                // with or without a BOM decode correctly.
                using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
                var text = await reader.ReadToEndAsync(token).ConfigureAwait(false);
                var file = Json.Deserialize<ReplacementsFile>(text);
                return file is null ? null : ReplacementsFile.Upgrade(file, login);
            },
            isNotFoundNull: true,
            ct).ConfigureAwait(false);
    }

    // ------------------------------------------------------------ profile.json

    public async Task<ProfileDocument?> GetProfileAsync(string login, CancellationToken ct = default)
    {
        var key = KeyFor(login, "profile.json");

        return await WithRetryAsync(
            $"GET {key}",
            async token =>
            {
                var response = await _client!.GetObjectAsync(_options.Bucket, key, token)
                    .ConfigureAwait(false);
                await using var stream = response.ResponseStream;
                using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
                var text = await reader.ReadToEndAsync(token).ConfigureAwait(false);
                // Returned as parsed, without an Upgrade step.
                return Json.Deserialize<ProfileDocument>(text);
            },
            isNotFoundNull: true,
            ct).ConfigureAwait(false);
    }

    public Task PutReplacementsAsync(string login, ReplacementsFile file, CancellationToken ct = default)
    {
        var key = KeyFor(login, "replacements.json");
        return PutJsonAsync(key, file, ct);
    }

    public Task PutProfileAsync(string login, ProfileDocument profile, CancellationToken ct = default)
    {
        var key = KeyFor(login, "profile.json");
        return PutJsonAsync(key, profile, ct);
    }

    private async Task PutJsonAsync<T>(string key, T value, CancellationToken ct)
    {
        // Serialized once, outside the retry loop, so every attempt sends the same text.
        var json = Json.Serialize(value);
        await WithRetryAsync(
            $"PUT {key}",
            async token =>
            {
                // ContentBody carries the string itself, so there is no caller stream to rewind
                // between attempts.
                var request = new PutObjectRequest
                {
                    BucketName = _options.Bucket,
                    Key = key,
                    ContentBody = json,
                    ContentType = "application/json; charset=utf-8",
                    AutoCloseStream = true
                };
                await _client!.PutObjectAsync(request, token).ConfigureAwait(false);
                return true;
            },
            isNotFoundNull: false,
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the raw text of any key, or null for a missing object. The key is used as given, not
    /// passed through KeyFor.
    /// </summary>
    public Task<string?> GetTextAsync(string key, CancellationToken ct = default) =>
        WithRetryAsync(
            $"GET {key}",
            async token =>
            {
                var response = await _client!.GetObjectAsync(_options.Bucket, key, token)
                    .ConfigureAwait(false);
                await using var stream = response.ResponseStream;
                using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
                return await reader.ReadToEndAsync(token).ConfigureAwait(false);
            },
            isNotFoundNull: true,
            ct);

    /// <summary>Выгружает файл. С диска читается заново на каждом повторе, не из памяти.</summary>
    public async Task PutFileAsync(
        string key,
        string path,
        string contentType = "application/octet-stream",
        CancellationToken ct = default)
    {
        // A FileStream can seek, so PutStreamAsync rewinds it before each attempt; the file stays
        // open until all attempts end.
        await using var stream = File.OpenRead(path);
        await PutStreamAsync(key, stream, contentType, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Выгружает поток целиком, с позиции 0 до конца.
    /// Поток предпочтительно перематываемый: при повторе он читается с начала;
    /// неперематываемый поток не повторяется.
    /// </summary>
    public async Task PutStreamAsync(
        string key,
        Stream stream,
        string contentType,
        CancellationToken ct = default)
    {
        if (stream.CanSeek)
        {
            stream.Position = 0;
        }

        // Counts tries only for a stream that cannot seek. The first try turns 0 into 1 and goes
        // ahead. A second try finds 1 and throws InvalidOperationException, which IsRetryable
        // rejects, so the loop ends at once.
        var attempts = 0;
        await WithRetryAsync(
            $"PUT {key}",
            async token =>
            {
                // A failed attempt may have read part of the stream, so each retry rewinds it. A
                // stream that cannot seek is not sent again: a retry would store only its tail.
                if (stream.CanSeek)
                {
                    stream.Position = 0;
                }
                else if (attempts++ > 0)
                {
                    throw new InvalidOperationException($"PUT {key}: поток нельзя перемотать для повтора");
                }
                // AutoCloseStream is false, so the stream stays open for the next attempt and for
                // the caller, who owns it.
                var request = new PutObjectRequest
                {
                    BucketName = _options.Bucket,
                    Key = key,
                    InputStream = stream,
                    ContentType = contentType,
                    AutoCloseStream = false
                };
                await _client!.PutObjectAsync(request, token).ConfigureAwait(false);
                if (stream.CanSeek)
                {
                    // After a success the stream is left at position 0 again for the caller.
                    stream.Position = 0;
                }
                return true;
            },
            isNotFoundNull: false,
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Скачивает объект в файл, сообщая о ходе загрузки.
    /// </summary>
    public async Task DownloadToFileAsync(
        string key,
        string destinationPath,
        IProgress<double>? progress = null,
        CancellationToken ct = default)
    {
        // The destination folder is created once, before the first attempt.
        var dir = Path.GetDirectoryName(destinationPath);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        await WithRetryAsync(
            $"DOWNLOAD {key}",
            async token =>
            {
                using var response = await _client!.GetObjectAsync(_options.Bucket, key, token)
                    .ConfigureAwait(false);
                // ContentLength may be 0; in that case no partial progress is reported, only the
                // final 1.
                var total = response.ContentLength;
                await using var source = response.ResponseStream;
                // FileMode.Create truncates the file, so each retry starts from an empty file
                // rather than appending to a partial download.
                await using var target = new FileStream(
                    destinationPath,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None,
                    81920,
                    useAsync: true);

                var buffer = new byte[81920];
                long copied = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
                    copied += read;
                    if (total > 0)
                    {
                        // For example, 40960 bytes copied of 163840 reports 0.25. The clamp keeps
                        // the value within 0 to 1 if more bytes arrive than the length said.
                        progress?.Report(Math.Clamp((double)copied / total, 0, 1));
                    }
                }
                // Reported after the loop even when the length was unknown or the object was
                // empty.
                progress?.Report(1);
                return true;
            },
            isNotFoundNull: false,
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Проверочная выгрузка: создаёт и сразу удаляет
    /// служебный объект. Возвращает его ключ для отчёта.
    /// </summary>
    public async Task<string> HealthCheckAsync(string login, CancellationToken ct = default)
    {
        var key = KeyFor(login, "_healthcheck.txt");
        // Only the write is retried here. The delete below is a separate retried operation; if it
        // fails, its exception propagates and the test object stays in the bucket.
        await WithRetryAsync(
            $"PUT {key}",
            async token =>
            {
                // The body carries the current UTC time in round-trip format, so each check writes
                // different content.
                var request = new PutObjectRequest
                {
                    BucketName = _options.Bucket,
                    Key = key,
                    ContentBody = $"keyswitcher healthcheck {DateTimeOffset.UtcNow:O}",
                    ContentType = "text/plain; charset=utf-8"
                };
                await _client!.PutObjectAsync(request, token).ConfigureAwait(false);
                return true;
            },
            isNotFoundNull: false,
            ct).ConfigureAwait(false);

        await DeleteObjectAsync(key, ct).ConfigureAwait(false);
        return key;
    }

    /// <summary>
    /// isNotFoundNull is false, so a 404 answer surfaces as an exception rather than a null result.
    /// </summary>
    public Task DeleteObjectAsync(string key, CancellationToken ct = default) =>
        WithRetryAsync(
            $"DELETE {key}",
            async token =>
            {
                await _client!.DeleteObjectAsync(
                    new DeleteObjectRequest { BucketName = _options.Bucket, Key = key },
                    token).ConfigureAwait(false);
                return true;
            },
            isNotFoundNull: false,
            ct);

    // ------------------------------------------------------------ диагностика подключения

    /// <summary>
    /// Быстрая проверка доступности облака через запрос ACL бакета.
    /// Ответ 403 тоже считается успехом: сервер доступен.
    /// </summary>
    public async Task<bool> ProbeAsync(CancellationToken ct = default)
    {
        // A single attempt with no retry loop, so the answer comes back quickly.
        try
        {
            await _client!.GetACLAsync(new GetACLRequest { BucketName = _options.Bucket }, ct)
                .ConfigureAwait(false);
            return true;
        }
        catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.Forbidden)
        {
            // A 403 still proves that the endpoint answered, even though the keys lack ACL rights.
            return true;
        }
        catch (Exception ex)
        {
            // Every other failure, including cancellation, timeouts and a 404 for a missing
            // bucket, is logged and reported as false.
            Log.Warn($"MinIO probe failed: {ex.Message}");
            return false;
        }
    }

    // ------------------------------------------------------------ повторы

    private async Task<T?> WithRetryAsync<T>(
        string operation,
        Func<CancellationToken, Task<T?>> action,
        bool isNotFoundNull,
        CancellationToken ct)
    {
        Exception? last = null;
        // Attempt n waits 400·2^n ms plus 0–199 ms of jitter, which gives about 400, 800, 1600 and
        // 3200 ms. The wait also runs after the fourth failure, and then the loop ends.
        for (var attempt = 0; attempt < MaxAttempts; attempt++)
        {
            // Checked before each try, so a cancelled token stops the loop between attempts with
            // OperationCanceledException.
            ct.ThrowIfCancellationRequested();
            try
            {
                return await action(ct).ConfigureAwait(false);
            }
            catch (AmazonS3Exception ex) when (isNotFoundNull && IsNotFound(ex))
            {
                // Used for reads only: a 404 status or a NoSuchKey/NotFound error code returns
                // default, which is null for reference results, without retrying or logging.
                return default;
            }
            catch (Exception ex) when (IsRetryable(ex, ct))
            {
                // Exceptions that fail the IsRetryable filter skip this catch and leave the method
                // at once, without logging here.
                last = ex;
                var delay = TimeSpan.FromMilliseconds(
                    400 * Math.Pow(2, attempt) + Random.Shared.Next(0, 200));
                Log.Warn($"{operation}: попытка {attempt + 1}/{MaxAttempts} не удалась ({Describe(ex)}), " +
                         $"повтор через {delay.TotalMilliseconds:0} мс");
                await Task.Delay(delay, ct).ConfigureAwait(false);
            }
        }

        // Reached only after every attempt threw a retryable error, so last is already set here.
        Log.Error($"{operation}: исчерпаны попытки", last);
        throw last ?? new InvalidOperationException($"{operation} failed");
    }

    private static bool IsRetryable(Exception ex, CancellationToken ct)
    {
        // Once the caller has cancelled, nothing is retried, so a TaskCanceledException from that
        // token propagates.
        if (ct.IsCancellationRequested)
        {
            return false;
        }
        if (ex is AmazonS3Exception s3)
        {
            // Status 0 covers S3 exceptions raised without an HTTP status. Other client errors,
            // such as 403 or 404, fail at once.
            return s3.StatusCode is HttpStatusCode.RequestTimeout
                or HttpStatusCode.InternalServerError
                or HttpStatusCode.BadGateway
                or HttpStatusCode.ServiceUnavailable
                or HttpStatusCode.GatewayTimeout
                or 0;
        }

        // While the caller's token is still live, a TaskCanceledException is treated as a timeout
        // and retried.
        return ex is HttpRequestException or IOException or TaskCanceledException or TimeoutException;
    }

    /// <summary>
    /// Matches on the HTTP status or on either error code, so a not-found is recognised even when
    /// only one of them is set.
    /// </summary>
    public static bool IsNotFound(AmazonS3Exception ex) =>
        ex.StatusCode == HttpStatusCode.NotFound ||
        string.Equals(ex.ErrorCode, "NoSuchKey", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(ex.ErrorCode, "NotFound", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Used by callers: a 401 or 403 is not in IsRetryable's list, so such failures reach them on
    /// the first attempt.
    /// </summary>
    public static bool IsAuthFailure(Exception ex) =>
        ex is AmazonS3Exception { StatusCode: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden };

    /// <summary>
    /// An S3 error is logged as its numeric status followed by its error code, or by its message
    /// when there is no code.
    /// </summary>
    private static string Describe(Exception ex) => ex is AmazonS3Exception s3
        ? $"{(int)s3.StatusCode} {s3.ErrorCode ?? s3.Message}"
        : ex.Message;

    /// <summary>
    /// Disposes only the current client; a client replaced by Reconfigure was already disposed
    /// there.
    /// </summary>
    public void Dispose() => _client?.Dispose();
}

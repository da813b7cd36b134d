/*
 * Writes timestamped lines to the console and to a dated file under the logs directory of the data
 * root. Write drops messages below MinLevel, formats the line, echoes it to the console, then
 * takes the shared lock so that choosing or rotating the file and appending to it happen as one
 * step. The file path and its date are set lazily on the first write and again when the day
 * changes. Any console or file I/O failure is swallowed.
 */
using System.Text;
using KeySwitcher.Core.Config;

namespace KeySwitcher.Core.Logging;

/// <summary>
/// Минимальный файловый логгер. Ротация по дате + по размеру (5 МБ → .1).
/// Потокобезопасен. Никогда не бросает исключений в вызывающий код.
/// </summary>
public static class Log
{
    /// <summary>
    /// 5 * 1024 * 1024 = 5,242,880 bytes; rotation needs the file to be strictly larger than this.
    /// </summary>
    private const long MaxFileBytes = 5 * 1024 * 1024;

    private static readonly object Sync = new();

    private static string? _filePath;
    private static DateTime _fileDate;

    public static LogLevel MinLevel { get; set; } = LogLevel.Info;

    public static string? CurrentFile
    {
        get { lock (Sync) return _filePath; }
    }

    public static void Debug(string message) => Write(LogLevel.Debug, message, null);
    public static void Info(string message) => Write(LogLevel.Info, message, null);
    public static void Warn(string message) => Write(LogLevel.Warn, message, null);
    public static void Error(string message, Exception? ex = null) => Write(LogLevel.Error, message, ex);

    private static void Write(LogLevel level, string message, Exception? ex)
    {
        if (level < MinLevel) return;

        var sb = new StringBuilder(256);
        sb.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"))
          .Append(" [").Append(level.ToString().ToUpperInvariant()).Append("] ")
          .Append(message);
        // Only the exception's type name and message are written, with no stack trace or inner
        // exceptions.
        if (ex is not null)
            sb.Append(" :: ").Append(ex.GetType().Name).Append(": ").Append(ex.Message);

        var line = sb.ToString();

        try
        {
            // Консоль (для отладки).
            Console.WriteLine(line);
        }
        catch { /* консоль может быть недоступна */ }

        try
        {
            lock (Sync)
            {
                RotateIfNeeded();
                // Stays null only if RotateIfNeeded threw before assigning a path; that exception
                // is caught below and the line is lost.
                if (_filePath is not null)
                    File.AppendAllText(_filePath, line + Environment.NewLine, Encoding.UTF8);
            }
        }
        catch
        {
            // Логгер не должен ронять приложение.
        }
    }

    private static void RotateIfNeeded()
    {
        var today = DateTime.Today;
        // On the first write or a new day, the path moves to keyswitcher-yyyyMMdd.log and the size
        // check is skipped for this call.
        if (_filePath is null || _fileDate != today)
        {
            _fileDate = today;
            _filePath = Path.Combine(
                AppPaths.EnsureDirectory(AppPaths.LogsDirectory),
                $"keyswitcher-{today:yyyyMMdd}.log");
            return;
        }

        try
        {
            var fi = new FileInfo(_filePath);
            // The size is checked before the append, so a file can grow a little past the limit.
            // After the move, the next AppendAllText creates a fresh file.
            if (fi.Exists && fi.Length > MaxFileBytes)
            {
                var archived = _filePath + ".1";
                // File.Move fails when the target exists, so the old archive is deleted first.
                // Only one .1 archive is kept per day's file.
                if (File.Exists(archived)) File.Delete(archived);
                File.Move(_filePath, archived);
            }
        }
        catch { /* ротация best-effort */ }
    }
}

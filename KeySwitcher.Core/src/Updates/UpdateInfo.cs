/*
 * Immutable update-check data: UpdateInfo describes one published build, and UpdateCheckResult
 * pairs an availability flag and a user message with that build, which only Found sets.
 */
namespace KeySwitcher.Core.Updates
{
    /// <summary>
    /// Опубликованное обновление, доступное на общем сервере.
    /// </summary>
    public sealed record UpdateInfo(
        Version Version,
        string VersionText,
        string? Notes,
        DateTimeOffset PublishedAt,
        string? FileKey,
        string? Sha256,
        long? Size);

    public sealed record UpdateCheckResult(bool UpdateAvailable, string Message, UpdateInfo? Update = null)
    {
        public static UpdateCheckResult None(string message) => new(false, message);

        public static UpdateCheckResult Found(UpdateInfo update, string message) => new(true, message, update);
    }
}

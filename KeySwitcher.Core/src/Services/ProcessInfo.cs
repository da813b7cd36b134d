/*
 * Snapshot of the foreground process and window that AppExceptionMatcher tests rules against;
 * Unknown has pid 0 and an empty name, so it is never excluded.
 */
namespace KeySwitcher.Core.Services;

/// <summary>Сведения о процессе/окне переднего плана (для проверки исключений).</summary>
public sealed record ProcessInfo(
    int ProcessId,
    string ProcessName,
    string? FullPath,
    string? WindowClass,
    string? WindowTitle,
    bool IsElevated = false)
{
    public static readonly ProcessInfo Unknown = new(0, string.Empty, null, null, null);

    public override string ToString() => $"{ProcessName} (pid={ProcessId}, class={WindowClass ?? "?"})";
}

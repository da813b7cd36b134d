/*
 * Pairs a sync state with an optional message and the time it was recorded. Of stamps the local
 * time.
 */
namespace KeySwitcher.Core.Models;

public record SyncStatusInfo(SyncState State, string? Message, DateTimeOffset At)
{
    public static SyncStatusInfo Of(SyncState state, string? message) =>
        new(state, message, DateTimeOffset.Now);

    /// <summary>
    /// Russian UI labels; any state not listed, including future ones, shows as not signed in.
    /// </summary>
    public string DisplayName => State switch
    {
        SyncState.Synced => "Синхронизировано",
        SyncState.PendingChanges => "Есть локальные изменения",
        SyncState.Syncing => "Синхронизация…",
        SyncState.Offline => "Офлайн",
        SyncState.Error => "Ошибка",
        SyncState.Guest => "Гостевой режим",
        _ => "Не выполнен вход",
    };
}

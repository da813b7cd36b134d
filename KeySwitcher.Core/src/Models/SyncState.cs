namespace KeySwitcher.Core.Models;

/// <summary>Состояние облачной синхронизации (для индикатора и логики UI).</summary>
public enum SyncState
{
    /// <summary>
    /// The order of members sets their numeric values; reordering changes any stored or compared
    /// values.
    /// </summary>
    NotSignedIn,   // нет профиля
    Guest,         // гость — облако не используется
    Synced,        // всё синхронизировано
    PendingChanges,// локально есть несинхронизированные изменения
    Syncing,       // идёт обмен
    Offline,       // ключей/сети нет — работа локальная
    Error          // не удалось подключиться
}

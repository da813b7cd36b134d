using KeySwitcher.Core.Models;

namespace KeySwitcher.Core.Services;

/// <summary>Итог синхронизации: статус + человекочитаемое сообщение для GUI/лога.</summary>
public sealed record SyncOutcome(bool Success, SyncState State, string Message, bool RemoteWasNewer = false, bool Conflict = false);

using KeySwitcher.Core.Logging;
using KeySwitcher.Core.Models;
using KeySwitcher.Core.Storage;
using KeySwitcher.Core.Sync;

namespace KeySwitcher.Core.Services;

/// <summary>
/// Синхронизация списка фраз профиля: локальный кэш ⇄ облако. Локальные правки сразу пишутся в
/// кэш и помечаются как несинхронизированные; обмен с облаком идёт по одному за раз.
/// </summary>
public sealed class SyncCoordinator : IDisposable
{
    private readonly LocalStore _store;
    private readonly S3SyncService _s3;
    /// <summary>
    /// The gate allows one sync at a time; _sync guards _login, _localOnly, _session, the _current
    /// writes, _timer and Status.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly object _sync = new();
    private const string GuestMessage = "Гостевой режим: правила хранятся только на этом компьютере.";

    private string? _login;
    private bool _localOnly;
    /// <summary>
    /// Bumped on every attach and detach, so a sync that started for an earlier session can tell
    /// that its results no longer belong to the current one.
    /// </summary>
    private int _session;
    private Timer? _timer;
    /// <summary>
    /// Volatile so that Current and the sync see the latest list; writes happen only under _sync.
    /// </summary>
    private volatile ReplacementsFile _current = ReplacementsFile.CreateEmpty(string.Empty);

    public SyncCoordinator(LocalStore store, S3SyncService s3)
    {
        _store = store;
        _s3 = s3;
    }

    public event Action<SyncStatusInfo>? StatusChanged;
    public event Action<ReplacementsFile, string>? ReplacementsReloaded;

    /// <summary>Текущий список; до входа — пустой.</summary>
    public ReplacementsFile Current => _current;

    public SyncStatusInfo Status { get; private set; } = SyncStatusInfo.Of(SyncState.NotSignedIn, null);

    public void AttachLogin(string login, AppSettings settings)
    {
        Attach(login, localOnly: false);
        // Dirty is checked first, so unsent edits are reported even when the cloud is not
        // configured.
        if (_store.LoadSyncState(login).Dirty)
            SetStatus(SyncState.PendingChanges, "Есть изменения, не отправленные в облако.");
        else if (!_s3.IsConfigured)
            SetStatus(SyncState.Offline, "Облако не настроено: работаем локально.");
        else
            SetStatus(SyncState.Synced, "Загружен локальный кэш.");
        // Attach has already stopped the previous timer, so a non-positive interval leaves no
        // background sync.
        if (settings.SyncIntervalMinutes > 0)
            StartBackground(TimeSpan.FromMinutes(settings.SyncIntervalMinutes));
    }

    public void AttachLocalOnly(string login)
    {
        Attach(login, localOnly: true);
        SetStatus(SyncState.Guest, GuestMessage);
    }

    public void DetachLogin()
    {
        // The timer is stopped before the session bump, so no new tick starts a sync for the
        // departing login.
        StopBackground();
        lock (_sync)
        {
            _session++;
            _login = null;
            _localOnly = false;
            _current = ReplacementsFile.CreateEmpty(string.Empty);
        }
        SetStatus(SyncState.NotSignedIn, null);
    }

    private void Attach(string login, bool localOnly)
    {
        StopBackground();
        // The cache is read outside the lock, to keep file IO off the lock.
        var cached = _store.LoadReplacements(login) ?? ReplacementsFile.CreateEmpty(login);
        lock (_sync)
        {
            _session++;
            _login = login;
            _localOnly = localOnly;
            _current = cached;
        }
    }

    /// <summary>Локальная правка: кэш, отметка «есть изменения» и фоновая отправка в облако (гостю — только кэш).</summary>
    public void ApplyLocalEdit(ReplacementsFile file, string reason)
    {
        try
        {
            string? login;
            bool localOnly;
            lock (_sync)
            {
                login = _login;
                localOnly = _localOnly;
                // Without a login, the edit is neither kept nor saved.
                if (login == null) return;
                // The list is swapped under the lock, so a running sync sees the new reference and
                // keeps this edit dirty.
                _current = file;
            }
            // The edit is saved and marked dirty before any network call, so it survives a failed
            // or offline sync.
            _store.SaveReplacements(login, file);
            var state = _store.LoadSyncState(login);
            state.Dirty = true;
            _store.SaveSyncState(login, state);
            Log.Info($"Список правил изменён ({reason}): {file.Replacements.Count} правил");
            if (localOnly)
            {
                // The status stays Guest; raising it again lets open windows show the edited list.
                SetStatus(SyncState.Guest, GuestMessage);
                return;
            }
            SetStatus(SyncState.PendingChanges, "Есть изменения, не отправленные в облако.");
            if (_s3.IsConfigured)
                _ = Task.Run(SyncNowAsync);
        }
        catch (Exception ex)
        {
            Log.Error($"Не удалось сохранить правку списка ({reason})", ex);
        }
    }

    public Task InitialSyncAsync() => SyncNowAsync();

    public async Task<SyncOutcome> SyncNowAsync()
    {
        // A manual or edit-driven sync waits its turn; only timer ticks skip.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            return await SyncCoreAsync().ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<SyncOutcome> SyncCoreAsync()
    {
        string? login;
        bool localOnly;
        int session;
        lock (_sync)
        {
            login = _login;
            localOnly = _localOnly;
            session = _session;
        }
        if (login == null)
            return new SyncOutcome(false, SyncState.NotSignedIn, "Вход не выполнен.");
        if (localOnly)
            return new SyncOutcome(false, SyncState.Guest, "Гостевой режим: синхронизация с облаком отключена.");
        if (!_s3.IsConfigured)
        {
            SetStatus(SyncState.Offline, "Облако не настроено: работаем локально.", session);
            return new SyncOutcome(false, SyncState.Offline, "Облако не настроено (нет ключей MinIO).");
        }

        SetStatus(SyncState.Syncing, null, session);
        try
        {
            var remote = await _s3.GetReplacementsAsync(login).ConfigureAwait(false);
            var local = _current;
            var state = _store.LoadSyncState(login);

            ReplacementsFile? push = null;
            ReplacementsFile? pulled = null;
            bool conflict = false;
            string message;
            if (remote == null)
            {
                // An empty, clean list is not uploaded, so no empty remote file is created.
                if (!local.IsEmpty || state.Dirty)
                    push = Stamp(local.Clone(), login, local.Version + 1);
                message = push != null ? "Список отправлен в облако." : "В облаке пока нет списка.";
            }
            else if (!state.Dirty)
            {
                // An equal or older remote is ignored and nothing is pushed while the list is
                // clean.
                if (remote.Version > local.Version)
                    pulled = remote;
                message = pulled != null ? "Получены изменения из облака." : "Изменений нет.";
            }
            else if (remote.Version <= state.BaseVersion)
            {
                // The remote is unchanged since the last sync, so local simply wins; e.g. base 7
                // is pushed as 8.
                push = Stamp(local.Clone(), login, state.BaseVersion + 1);
                message = "Изменения отправлены в облако.";
            }
            else
            {
                // Another device saved since this one's edit began: keep both sides' rules.
                conflict = true;
                // The merged list goes above the remote version; e.g. base 7 and remote 9 give 10.
                push = Stamp(Merge(local, remote), login, remote.Version + 1);
                message = "Список изменён и здесь, и на другом устройстве: правила объединены.";
            }

            if (push != null)
                await _s3.PutReplacementsAsync(login, push).ConfigureAwait(false);
            var result = push ?? pulled ?? local;

            bool editedMeanwhile;
            lock (_sync)
            {
                // The data is already uploaded, but a different session's list and state are left
                // untouched.
                if (session != _session)
                    return new SyncOutcome(false, Status.State, "Профиль сменился во время синхронизации.");
                // An edit made while this sync ran stays the current list and stays dirty; the
                // sync it started pushes it next.
                editedMeanwhile = !ReferenceEquals(_current, local);
                if (!editedMeanwhile)
                    _current = result;
            }
            if (!editedMeanwhile)
                _store.SaveReplacements(login, result);
            // The version just pushed or pulled becomes the base, so the next push of a meanwhile
            // edit is numbered after it.
            state.Dirty = editedMeanwhile;
            state.BaseVersion = result.Version;
            state.LastSyncAt = DateTimeOffset.UtcNow;
            state.LastStatus = message;
            _store.SaveSyncState(login, state);
            Log.Info($"Синхронизация '{login}': {message} (версия {result.Version})");

            // Listeners are told only when the list came from the cloud or a merge, not after a
            // plain push.
            if (!editedMeanwhile && (pulled != null || conflict))
                Raise(() => ReplacementsReloaded?.Invoke(result, message));
            SetStatus(editedMeanwhile ? SyncState.PendingChanges : SyncState.Synced, message, session);
            // An edit made during this sync leaves the status PendingChanges, yet the outcome
            // still reports Synced.
            return new SyncOutcome(true, SyncState.Synced, message, pulled != null, conflict);
        }
        catch (Exception ex)
        {
            // Only auth failures become Error; everything else is Offline. The dirty flag is
            // unchanged, so the next sync retries.
            var authFailure = S3SyncService.IsAuthFailure(ex);
            var failed = authFailure ? SyncState.Error : SyncState.Offline;
            var message = authFailure
                ? "Облако отклонило ключи доступа: " + ex.Message
                : "Облако недоступно, изменения сохранены локально: " + ex.Message;
            Log.Warn($"Синхронизация '{login}' не удалась: {ex.Message}");
            SetStatus(failed, message, session);
            return new SyncOutcome(false, failed, message);
        }
    }

    /// <summary>
    /// Stamp mutates its argument; callers pass clones or a fresh merge, so the list held in
    /// _current is never changed.
    /// </summary>
    private static ReplacementsFile Stamp(ReplacementsFile file, string login, long version)
    {
        file.Profile = login;
        file.Version = version;
        file.UpdatedAt = DateTimeOffset.UtcNow;
        return file;
    }

    /// <summary>Объединение по Id: при совпадении Id побеждает локальное правило.</summary>
    private static ReplacementsFile Merge(ReplacementsFile local, ReplacementsFile remote)
    {
        // Local rules come first and remote-only Ids are appended, so an Id present on either side
        // survives the merge.
        var merged = local.Clone();
        var ids = new HashSet<string>(merged.Replacements.Select(r => r.Id), StringComparer.Ordinal);
        merged.Replacements.AddRange(remote.Replacements.Where(r => ids.Add(r.Id)).Select(r => r.Clone()));
        return merged;
    }

    /// <summary>(Пере)запускает фоновую синхронизацию; пропускает такт, пока идёт предыдущая.</summary>
    public void StartBackground(TimeSpan interval)
    {
        StopBackground();
        if (interval <= TimeSpan.Zero) return;
        var timer = new Timer(_ =>
        {
            // A running sync holds the gate, so this tick is skipped; if one starts just after the
            // check, the call waits on the gate instead.
            if (_gate.CurrentCount == 0) return;
            _ = SyncNowAsync();
        }, null, interval, interval);
        // The first tick comes one interval after start, never immediately.
        lock (_sync) _timer = timer;
    }

    public void StopBackground()
    {
        Timer? timer;
        lock (_sync)
        {
            timer = _timer;
            _timer = null;
        }
        // Dispose runs outside the lock; a callback already running may still start one sync.
        timer?.Dispose();
    }

    private void SetStatus(SyncState state, string? message, int? session = null)
    {
        SyncStatusInfo status;
        lock (_sync)
        {
            // Calls without a session, from attach and detach, always apply; calls from a stale
            // sync are dropped.
            if (session != null && session != _session) return;
            status = Status = SyncStatusInfo.Of(state, message);
        }
        // Handlers run outside the lock, so they can call back into this class without deadlock.
        Raise(() => StatusChanged?.Invoke(status));
    }

    private static void Raise(Action action)
    {
        try
        {
            // A throwing handler is logged and never changes the sync result or the status already
            // set.
            action();
        }
        catch (Exception ex)
        {
            Log.Error("Ошибка обработчика события синхронизации", ex);
        }
    }

    public void Dispose() => StopBackground();
}

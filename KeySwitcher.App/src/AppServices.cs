using System.Reflection;
using KeySwitcher.App.Services;
using KeySwitcher.Core.Config;
using KeySwitcher.Core.Logging;
using KeySwitcher.Core.Models;
using KeySwitcher.Core.Services;
using KeySwitcher.Core.Storage;
using KeySwitcher.Core.Sync;
using KeySwitcher.Core.Updates;
using Microsoft.Win32;

namespace KeySwitcher.App;

/// <summary>
/// Приложение-сервисный координатор UI. Связывает ядро с механиками: локальное хранилище,
/// синхронизация через S3, автоматическая замена, авторизация.
/// </summary>
public sealed class AppServices : IDisposable
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = "KeySwitcher";

    public AppServices()
    {
        EnvLoader.EnsureLoaded();
        Log.MinLevel = LogLevel.Info;

        Store = new LocalStore();
        Settings = Store.LoadSettings();
        Secrets = new SecretStore();

        var s3Options = S3Options.Load(Settings, Secrets.LoadCloudSecret());
        S3 = new S3SyncService(s3Options);

        Auth = new AuthService(Store, S3);
        Sync = new SyncCoordinator(Store, S3);
        Engine = new EngineHost(() => Settings);

        Sync.StatusChanged += status => SafeRaise(SyncStatusChanged, status);
        Sync.ReplacementsReloaded += (file, reason) =>
        {
            Engine.ReloadRules(file.Replacements);
            SafeRaise(ReplacementsReloaded, file, reason);
        };

        Log.Info($"KeySwitcher запущен. Данные: {Store.Root}; MinIO: {DescribeCloud()}");
        if (s3Options.IsConfigured)
        {
            Log.Info($"MinIO endpoint={s3Options.Endpoint} bucket={s3Options.Bucket} prefix={s3Options.Prefix}");
        }
        else
        {
            Log.Warn("MinIO не настроен: .env не найден или не содержит ключей (работаем локально)");
        }

        // Runs on every start, so the Run entry follows StartWithWindows even if the executable
        // moved since the last launch.
        UpdateStartupRegistration();
    }

    public LocalStore Store { get; }
    public AppSettings Settings { get; private set; }
    public SecretStore Secrets { get; }
    public S3SyncService S3 { get; }
    public AuthService Auth { get; }
    public SyncCoordinator Sync { get; }
    public EngineHost Engine { get; }

    /// <summary>Текущий пользователь (null — входа ещё не было / выполнен выход).</summary>
    public string? Login { get; private set; }
    public ProfileDocument? Profile { get; private set; }
    public bool IsGuest { get; private set; }
    public bool SignedIn => Login != null;

    public static Version CurrentVersion =>
        Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0);

    public static string VersionDisplay => CurrentVersion.Revision > 0
        ? CurrentVersion.ToString(4)
        : CurrentVersion.ToString(3);

    public event Action<SyncStatusInfo>? SyncStatusChanged;
    public event Action<ReplacementsFile, string>? ReplacementsReloaded;
    public event Action? SettingsChanged;
    public event Action? ReloginRequested;

    /// <summary>Откуда взяты облачные настройки (диагностика).</summary>
    public string CloudSettingsSource
    {
        get
        {
            var cs = Settings.Cloud;
            // A non-empty cloud block in settings or a stored DPAPI secret means the app settings
            // win; only when both are missing are the values taken from .env.
            return !cs.IsEmpty || Secrets.HasCloudSecret ? "настройки приложения (секрет — DPAPI)" : ".env";
        }
    }

    public string DescribeCloud() =>
        $"{S3.Options.Endpoint}/{S3.Options.Bucket}/{S3.Options.Prefix}";

    // ------------------------------------------------------------- authentication

    /// <summary>Вход/регистрация через AuthService; при успехе запускает сессию.</summary>
    public async Task<AuthResult> SignInAsync(string login, string password, bool remember, CancellationToken ct = default)
    {
        // ConfigureAwait(true) keeps the continuation on the caller's context, since
        // ActivateSession changes settings and starts the engine.
        var result = await Auth.SignInAsync(login, password, ct).ConfigureAwait(true);
        // A success without a login is treated as a failure, so no session starts with a null user
        // name.
        if (!result.Success || result.Login == null)
        {
            return result;
        }
        ActivateSession(result, password, remember);
        return result;
    }

    public async Task<AuthResult> SignUpAsync(string login, string password, bool remember, CancellationToken ct = default)
    {
        var result = await Auth.RegisterAsync(login, password, ct).ConfigureAwait(true);
        if (!result.Success || result.Login == null)
        {
            return result;
        }
        ActivateSession(result, password, remember);
        return result;
    }

    /// <summary>
    /// Order matters: settings and the saved password are written first, then sync is attached to
    /// the login, so Sync.Current holds this user's rules when the engine reloads and starts.
    /// </summary>
    private void ActivateSession(AuthResult result, string password, bool remember)
    {
        Login = result.Login;
        Profile = result.Profile;
        IsGuest = false;
        Settings.GuestMode = false;
        Settings.LastLogin = result.Login;
        Settings.RememberLogin = remember;
        // A profile without an appExceptions block keeps the local exceptions; the background task
        // then pushes them so the cloud profile gets the block.
        if (result.Profile?.AppExceptions != null)
        {
            Settings.AppExceptions = result.Profile.AppExceptions
                .Select(r => r.Clone()).ToList();
        }
        SaveSettings();

        if (remember)
        {
            Secrets.SavePassword(result.Login, password);
        }
        else
        {
            // Without "remember", any password saved earlier for this login is removed, so
            // unchecking the box also forgets the old one.
            Secrets.Delete(result.Login);
        }

        Engine.UserName = string.IsNullOrEmpty(result.Profile?.DisplayName)
            ? result.Login
            : result.Profile.DisplayName!;

        _profileHasNoExceptions = result.Profile?.AppExceptions == null;

        Sync.AttachLogin(result.Login, Settings);
        Engine.ReloadRules(Sync.Current.Replacements);
        Engine.Start();

        // Fire-and-forget: sign-in returns at once, and every failure here is only logged, so the
        // user works from local data until sync succeeds.
        _ = Task.Run(async () =>
        {
            try
            {
                // Exceptions are pushed before the first sync, so the sync sees a profile that
                // already has the block.
                if (_profileHasNoExceptions)
                {
                    await PushAppExceptionsAsync().ConfigureAwait(false);
                }
                await Sync.InitialSyncAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Error("Начальная синхронизация не удалась", ex);
            }
        });
    }

    private bool _profileHasNoExceptions;

    public void StartGuest()
    {
        IsGuest = true;
        // Login is set to "guest" so SignedIn is true and SaveRules works, but IsGuest keeps
        // background sync and cloud profile uploads off.
        Login = "guest";
        Profile = null;
        Settings.GuestMode = true;
        // LastLogin is cleared so the login window does not prefill the last account after a guest
        // session.
        Settings.LastLogin = null;
        SaveSettings();

        Engine.UserName = Environment.UserName;
        Sync.AttachLocalOnly("guest");
        Engine.ReloadRules(Sync.Current.Replacements);
        Engine.Start();
        Log.Info("Запуск в гостевом локальном режиме");
    }

    public void SignOut()
    {
        var login = Login;
        if (!string.IsNullOrEmpty(login))
        {
            Secrets.Delete(login);
        }
        // Sync is detached before the rules are cleared, so the next user never gets this user's
        // data from a late sync.
        Sync.DetachLogin();
        Engine.ReloadRules(Array.Empty<Replacement>());
        Engine.Stop();
        Login = null;
        Profile = null;
        IsGuest = false;
        Settings.GuestMode = false;
        SaveSettings();
        Log.Info("Выход из профиля");
    }

    // ------------------------------------------------------------- rules & settings

    /// <summary>Применяет новый список правил: сохраняет локально и (при входе) в облако.</summary>
    public void SaveRules(IEnumerable<Replacement> rules, string reason = "правка списка")
    {
        // Without a login there is no profile to write to, so edits are dropped without error.
        if (!SignedIn)
        {
            return;
        }
        var current = Sync.Current;
        var file = new ReplacementsFile
        {
            SchemaVersion = ReplacementsFile.CurrentSchemaVersion,
            Profile = Login ?? current.Profile,
            Version = current.Version,
            UpdatedAt = DateTimeOffset.UtcNow,
            Replacements = rules.Select(r => r.Clone()).ToList(),
        };
        Sync.ApplyLocalEdit(file, reason);
        Engine.ReloadRules(file.Replacements);
    }

    public void SaveSettings()
    {
        try
        {
            Store.SaveSettings(Settings);
        }
        catch (Exception ex)
        {
            Log.Error("Не удалось сохранить настройки", ex);
        }
    }

    /// <summary>
    /// Применяет новые настройки. При смене облака переконфигурирует MinIO-клиент.
    /// Возвращает true, если облачные настройки изменились.
    /// </summary>
    public bool ApplySettings(AppSettings updated, string? cloudSecret = null, bool updateCloudSecret = false)
    {
        if (updateCloudSecret)
        {
            // A null secret is stored as an empty string, so passing updateCloudSecret with null
            // clears the saved secret.
            Secrets.SaveCloudSecret(cloudSecret ?? string.Empty);
        }

        updated.Normalize();
        // The fingerprint is taken before the settings are swapped; the S3 client is rebuilt only
        // when endpoint, bucket, prefix or keys really change.
        var oldCloudFingerprint = S3.Options.Fingerprint();

        Settings = updated;
        SaveSettings();
        Theming.ThemeManager.Apply(Settings.Theme);
        Engine.ApplySettings();

        var newOptions = S3Options.Load(Settings, Secrets.LoadCloudSecret());
        var cloudChanged = !string.Equals(oldCloudFingerprint, newOptions.Fingerprint(), StringComparison.Ordinal);
        if (cloudChanged)
        {
            S3.Reconfigure(newOptions);
            Log.Info($"Облако переконфигурировано: {newOptions.Endpoint}/{newOptions.Bucket}/{newOptions.Prefix}");
        }

        // Guests never get background sync; an interval of 0 or less turns it off for signed-in
        // users.
        if (SignedIn && !IsGuest)
        {
            if (updated.SyncIntervalMinutes > 0)
            {
                Sync.StartBackground(TimeSpan.FromMinutes(updated.SyncIntervalMinutes));
            }
            else
            {
                Sync.StopBackground();
            }
        }

        UpdateStartupRegistration();
        SafeRaise(SettingsChanged);
        Log.Info("Настройки применены");
        return cloudChanged;
    }

    public void RequestRelogin()
    {
        SignOut();
        SafeRaise(ReloginRequested);
    }

    // ------------------------------------------------------------- app updates

    /// <summary>
    /// Проверяет наличие более нового KeySwitcher. Учитывает настройки
    /// «Проверять обновления при запуске» и «не чаще раза в сутки» (если force=false).
    /// </summary>
    public async Task<UpdateCheckResult> CheckForUpdatesAsync(bool force = false, CancellationToken ct = default)
    {
        // force skips both the CheckUpdates setting and the 24-hour limit.
        if (!force && !Settings.CheckUpdates)
        {
            return UpdateCheckResult.None("Проверка обновлений отключена в настройках.");
        }

        if (!force &&
            Settings.LastUpdateCheck is { } last &&
            (DateTimeOffset.Now - last) < TimeSpan.FromHours(24))
        {
            return UpdateCheckResult.None("Проверка обновлений уже выполнялась сегодня.");
        }

        var service = new UpdateService(S3);
        // ConfigureAwait(true) keeps the settings write below on the caller's (UI) thread, where
        // every other settings change and save happens.
        var result = await service.CheckAsync(CurrentVersion, ct).ConfigureAwait(true);
        // The time is saved only when CheckAsync returns; if it throws, the next start will try
        // again.
        Settings.LastUpdateCheck = DateTimeOffset.Now;
        SaveSettings();
        return result;
    }

    /// <summary>Скачивает установщик обновления. Возвращает путь к файлу.</summary>
    public Task<string> DownloadUpdateAsync(UpdateInfo update, IProgress<double>? progress = null,
        CancellationToken ct = default) =>
        new UpdateService(S3).DownloadInstallerAsync(update, progress, ct);

    /// <summary>
    /// Проверяет облачные настройки без сохранения и перезапуска: доступность S3
    /// и пробную проверку чтения/записи.
    /// </summary>
    public async Task<(bool ok, string message)> VerifyCloudAsync(S3Options candidate, string login,
        CancellationToken ct = default)
    {
        if (!candidate.IsConfigured)
        {
            return (false, "Заполните endpoint, bucket, access key и secret key.");
        }

        try
        {
            // A separate client is used so that testing candidate settings never changes the live
            // S3 client.
            using var probe = new S3SyncService(candidate);
            var reachable = await probe.ProbeAsync(ct).ConfigureAwait(false);
            if (!reachable)
            {
                return (false, "Сервер недоступен или ключи неверны.");
            }

            // Without a login, the read/write test uses a fixed "healthcheck" name.
            await probe.HealthCheckAsync(string.IsNullOrWhiteSpace(login) ? "healthcheck" : login, ct)
                .ConfigureAwait(false);
            return (true, $"OK: {candidate.Endpoint}/{candidate.Bucket}/{candidate.Prefix} — чтение и запись работают.");
        }
        catch (Exception ex)
        {
            Log.Warn("Проверка облака не удалась: " + ex.Message);
            return (false, "Ошибка: " + ex.Message);
        }
    }

    /// <summary>
    /// Отправляет текущие per-app исключения локального профиля в облако. Нужно для профилей,
    /// которые не содержат блок <c>appExceptions</c>.
    /// </summary>
    public async Task PushAppExceptionsAsync(CancellationToken ct = default)
    {
        if (Profile == null || Login == null)
        {
            return;
        }
        Profile.AppExceptions = Settings.AppExceptions.Select(r => r.Clone()).ToList();
        Profile.UpdatedAt = DateTimeOffset.UtcNow;
        // The version goes up on every push, so the pushed profile counts as the newer copy.
        Profile.Version++;
        Store.SaveProfile(Login, Profile);
        if (!IsGuest)
        {
            await S3.PutProfileAsync(Login, Profile, ct).ConfigureAwait(false);
        }
    }

    private void UpdateStartupRegistration()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
            if (key == null)
            {
                return;
            }
            if (Settings.StartWithWindows)
            {
                var exe = Environment.ProcessPath;
                if (!string.IsNullOrEmpty(exe))
                {
                    // "--tray" is passed on autostart; the path is quoted because it may contain
                    // spaces.
                    key.SetValue(RunValueName, $"\"{exe}\" --tray");
                }
            }
            else
            {
                // throwOnMissingValue: false makes turning autostart off safe to repeat when no
                // entry exists.
                key.DeleteValue(RunValueName, throwOnMissingValue: false);
            }
        }
        catch (Exception ex)
        {
            Log.Warn("Не удалось обновить автозапуск: " + ex.Message);
        }
    }

    /// <summary>
    /// Subscriber exceptions are logged and swallowed, so one faulty handler cannot break settings,
    /// sync or sign-in.
    /// </summary>
    private static void SafeRaise(Action? action)
    {
        try
        {
            action?.Invoke();
        }
        catch (Exception ex)
        {
            Log.Error("Ошибка обработчика события", ex);
        }
    }

    private static void SafeRaise<T>(Action<T>? action, T value)
    {
        try
        {
            action?.Invoke(value);
        }
        catch (Exception ex)
        {
            Log.Error("Ошибка обработчика события", ex);
        }
    }

    private static void SafeRaise<T1, T2>(Action<T1, T2>? action, T1 a, T2 b)
    {
        try
        {
            action?.Invoke(a, b);
        }
        catch (Exception ex)
        {
            Log.Error("Ошибка обработчика события", ex);
        }
    }

    public void Dispose()
    {
        // Each part is disposed on its own, so a failure in one still lets the rest be released.
        try { Engine.Dispose(); } catch { }
        try { Sync.Dispose(); } catch { }
        try { S3.Dispose(); } catch { }
    }
}

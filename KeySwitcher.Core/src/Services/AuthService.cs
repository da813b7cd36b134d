/*
 * Signs users in, registers them and changes passwords. Each profile and its password hash are
 * kept in a local cache and, when configured, in a shared cloud object store. Sign-in prefers the
 * cloud copy and falls back to the local one when the cloud fails. Registration requires the
 * cloud, while password changes are written locally first and then pushed to the cloud where
 * possible. Every successful sign-in or registration rewrites the local cache, so later offline
 * sign-ins check the last known hash.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using KeySwitcher.Core.Logging;
using KeySwitcher.Core.Models;
using KeySwitcher.Core.Storage;
using KeySwitcher.Core.Sync;

namespace KeySwitcher.Core.Services;

/// <summary>
/// Online tells whether the cloud answered during the call. CreatedNew is set only when a profile
/// was created.
/// </summary>
public sealed record AuthResult(bool Success, string? Login, ProfileDocument? Profile, string? Error, bool CreatedNew, bool Online)
{
    public static AuthResult Fail(string error, bool online = false) =>
        new(false, null, null, error, false, online);
}

/// <summary>Локальная учётка (PBKDF2) + блокировка логина через общий profile.json в облаке.</summary>
public sealed class AuthService
{
    public const int MinPasswordLength = 6;

    private readonly LocalStore _store;
    private readonly S3SyncService _s3;

    public AuthService(LocalStore store, S3SyncService s3)
    {
        _store = store;
        _s3 = s3;
    }

    public async Task<AuthResult> SignInAsync(string rawLogin, string password, CancellationToken ct = default)
    {
        string login;
        try { login = PasswordHasher.NormalizeLogin(rawLogin); }
        catch (ArgumentException ex) { return AuthResult.Fail(ex.Message); }
        password ??= string.Empty;

        ProfileDocument? local = _store.LoadProfile(login);
        ProfileDocument? remote = null;
        bool online = false;
        // If the store is not configured or the fetch throws, sign-in continues with only the
        // local copy and online stays false.
        if (_s3.IsConfigured)
        {
            try
            {
                remote = await _s3.GetProfileAsync(login, ct).ConfigureAwait(false);
                online = true;
            }
            catch (Exception ex)
            {
                Log.Warn($"Вход '{login}': облако недоступно ({ex.Message}); проверяю локальный кэш");
            }
        }

        // The cloud copy wins over the cached one. If the cloud has no profile but the cache does,
        // the cached profile is used and is not uploaded.
        ProfileDocument? profile = remote ?? local;
        bool createdNew = false;

        if (profile == null)
        {
            // A missing profile is created on first sign-in, but only while the cloud is
            // reachable, so the new login is written to the shared store before it is cached.
            if (!online)
                return AuthResult.Fail("Нет связи с облаком и нет локального профиля для этого логина.");
            if (password.Length < MinPasswordLength)
                return AuthResult.Fail($"Пароль нового профиля должен быть не короче {MinPasswordLength} символов.");
            profile = new ProfileDocument
            {
                Login = login,
                DisplayName = login,
                CreatedAt = DateTimeOffset.UtcNow,
                UpdatedAt = DateTimeOffset.UtcNow,
                Version = 1,
                Tags = new List<string>(),
                Auth = PasswordHasher.Create(password),
            };
            try
            {
                await _s3.PutProfileAsync(login, profile, ct).ConfigureAwait(false);
                createdNew = true;
                Log.Info($"Создан новый профиль '{login}' в облаке");
            }
            catch (Exception ex)
            {
                Log.Error($"Не удалось создать profile.json для '{login}' в облаке", ex);
                return AuthResult.Fail("Не удалось создать профиль в облаке. Проверьте доступ к MinIO.");
            }
        }
        else if (profile.Auth == null)
        {
            // A profile without credentials takes the entered password as its new one if it meets
            // the minimum length, and its Version is bumped. The result is sent to the cloud only
            // when the profile came from there.
            if (password.Length < MinPasswordLength)
                return AuthResult.Fail($"Для профиля задаётся пароль (минимум {MinPasswordLength} символов).");
            profile.Auth = PasswordHasher.Create(password);
            profile.UpdatedAt = DateTimeOffset.UtcNow;
            profile.Version++;
            if (online && remote != null)
            {
                try { await _s3.PutProfileAsync(login, profile, ct).ConfigureAwait(false); }
                catch (Exception ex) { Log.Warn($"Не удалось сохранить пароль профиля в облаке: {ex.Message}"); }
            }
        }
        else if (!PasswordHasher.Verify(password, profile.Auth))
        {
            // A wrong password is reported together with the online flag, which shows whether a
            // cloud copy or a cached hash rejected it.
            return AuthResult.Fail("Неверный логин или пароль.", online);
        }

        // Every successful path reaches this line, so the cache always holds the profile that was
        // accepted.
        _store.SaveProfile(login, profile);
        Log.Info($"Вход выполнен: {login} (online={online}, new={createdNew})");
        return new AuthResult(true, login, profile, null, createdNew, online);
    }

    /// <summary>Создать новый логин в облаке (только MinIO). Локальная учётка без облака недоступна.</summary>
    public async Task<AuthResult> RegisterAsync(string rawLogin, string password, CancellationToken ct = default)
    {
        string login;
        try { login = PasswordHasher.NormalizeLogin(rawLogin); }
        catch (ArgumentException ex) { return AuthResult.Fail(ex.Message); }
        password ??= string.Empty;
        if (password.Length < MinPasswordLength)
            return AuthResult.Fail($"Пароль должен быть не короче {MinPasswordLength} символов.");

        // A login found in the local cache counts as taken, even before the cloud is asked.
        if (_store.LoadProfile(login) != null)
            return AuthResult.Fail("Логин уже занят. Войдите с этим логином или выберите другой.");

        if (!_s3.IsConfigured)
            return AuthResult.Fail("Регистрация недоступна: MinIO не настроен (.env отсутствует или неполный).");

        bool remoteExists;
        try
        {
            // A failed lookup aborts registration, because an unknown remote state cannot be
            // treated as a free login.
            remoteExists = await _s3.GetProfileAsync(login, ct).ConfigureAwait(false) != null;
        }
        catch (Exception ex)
        {
            Log.Warn($"Регистрация '{login}': облако недоступно ({ex.Message})");
            return AuthResult.Fail("Нет связи с облаком — регистрация невозможна. Проверьте сеть и ключи MinIO.");
        }

        if (remoteExists)
            return AuthResult.Fail("Логин уже занят. Войдите с этим логином или выберите другой.");

        ProfileDocument profile = new()
        {
            Login = login,
            DisplayName = login,
            CreatedAt = DateTimeOffset.UtcNow,
            UpdatedAt = DateTimeOffset.UtcNow,
            Version = 1,
            Tags = new List<string>(),
            Auth = PasswordHasher.Create(password),
        };
        try
        {
            await _s3.PutProfileAsync(login, profile, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Error($"Не удалось создать профиль '{login}' в облаке", ex);
            return AuthResult.Fail($"Не удалось создать профиль в MinIO: {ex.Message}");
        }

        // The cache is written only after the cloud upload succeeds.
        _store.SaveProfile(login, profile);
        Log.Info($"Зарегистрирован новый профиль '{login}'");
        return new AuthResult(true, login, profile, null, CreatedNew: true, Online: true);
    }

    /// <summary>
    /// Works only from the cached profile and never fetches the cloud copy. Returns false for a
    /// short new password, an unknown login or a failed check of the current password.
    /// </summary>
    public async Task<bool> ChangePasswordAsync(
        string login,
        string currentPassword,
        string newPassword,
        CancellationToken ct = default)
    {
        if (newPassword.Length < MinPasswordLength)
            return false;
        ProfileDocument? profile = _store.LoadProfile(login);
        if (profile == null || !PasswordHasher.Verify(currentPassword, profile.Auth))
            return false;
        profile.Auth = PasswordHasher.Create(newPassword);
        profile.UpdatedAt = DateTimeOffset.UtcNow;
        profile.Version++;
        _store.SaveProfile(login, profile);
        // The local save has already happened, so a cloud failure is only logged and the method
        // still returns true.
        if (_s3.IsConfigured)
        {
            try { await _s3.PutProfileAsync(login, profile, ct).ConfigureAwait(false); }
            catch (Exception ex) { Log.Warn($"Пароль изменён локально, но не отправлен в облако: {ex.Message}"); }
        }
        return true;
    }
}

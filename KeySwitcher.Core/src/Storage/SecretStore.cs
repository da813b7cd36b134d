/*
 * Stores per-login passwords and the cloud access secret as files named secrets/<name>.bin. Each
 * file holds the base64 text of DPAPI-protected UTF-8 bytes, bound to the current Windows user and
 * a fixed entropy string. The cloud secret reuses the same save, load and delete paths under a
 * reserved name. Writes go through LocalStore.WriteAtomic. I/O and crypto failures are logged as
 * warnings rather than thrown, so a failed read looks the same as no saved value.
 */
using System.Security.Cryptography;
using System.Text;
using KeySwitcher.Core.Config;
using KeySwitcher.Core.Logging;
using KeySwitcher.Core.Models;

namespace KeySwitcher.Core.Storage;

/// <summary>
/// Локальное хранилище паролей и секрета доступа к облаку. Данные шифруются
/// DPAPI текущего пользователя Windows и хранятся только локально.
/// </summary>
public sealed class SecretStore
{
    /// <summary>
    /// Passed as extra entropy to both Protect and Unprotect. A file protected with a different
    /// value cannot be unprotected, and LoadPassword returns null for it.
    /// </summary>
    private const string Entropy = "KeySwitcher/v1/credential";
    private const string CloudSecretName = "__cloud__";

    private readonly string _root;

    public SecretStore(string? root = null)
    {
        // Only the path is computed here; PathFor creates the folder when it is first needed.
        _root = Path.Combine(root ?? AppPaths.DataRoot, "secrets");
    }

    /// <summary>
    /// Each call creates the secrets folder if needed, including calls made by reads, deletes and
    /// HasCloudSecret.
    /// </summary>
    private string PathFor(string login) => Path.Combine(AppPaths.EnsureDirectory(_root), $"{login}.bin");

    public void SavePassword(string login, string password)
    {
        // Saving throws outside Windows, while LoadPassword there just returns null.
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("DPAPI доступен только в Windows.");
        }
        // An empty password clears any stored one instead of encrypting an empty string.
        if (string.IsNullOrEmpty(password))
        {
            Delete(login);
            return;
        }

        try
        {
            var data = ProtectedData.Protect(
                Encoding.UTF8.GetBytes(password),
                Encoding.UTF8.GetBytes(Entropy),
                DataProtectionScope.CurrentUser);
            // Base64 turns the protected bytes into text for WriteAtomic's string API.
            LocalStore.WriteAtomic(PathFor(login), Convert.ToBase64String(data));
        }
        catch (Exception ex)
        {
            // Only the message is logged and the caller gets no signal, so a failed save shows up
            // later as a null load.
            Log.Warn($"Не удалось сохранить пароль в DPAPI: {ex.Message}");
        }
    }

    public string? LoadPassword(string login)
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }
        var path = PathFor(login);
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }
            // A malformed file, a file protected for another Windows user or a changed entropy all
            // throw here and end in the catch below.
            var encrypted = Convert.FromBase64String(File.ReadAllText(path, Encoding.UTF8));
            var data = ProtectedData.Unprotect(
                encrypted,
                Encoding.UTF8.GetBytes(Entropy),
                DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(data);
        }
        catch (Exception ex)
        {
            Log.Warn($"Не удалось прочитать сохранённый пароль: {ex.Message}");
            return null;
        }
    }

    /// <summary>Сохранён ли локально секрет доступа к облаку.</summary>
    public bool HasCloudSecret => File.Exists(PathFor(CloudSecretName));

    /// <summary>
    /// Сохраняет секрет доступа к облаку; пустое значение удаляет его.
    /// </summary>
    public void SaveCloudSecret(string secret)
    {
        // Sending empty values straight to Delete skips SavePassword's Windows-only check, so
        // clearing works on any platform.
        if (string.IsNullOrEmpty(secret))
        {
            DeleteCloudSecret();
        }
        else
        {
            SavePassword(CloudSecretName, secret);
        }
    }

    /// <summary>Null — облако не настроено.</summary>
    public string? LoadCloudSecret() => LoadPassword(CloudSecretName);

    public void DeleteCloudSecret() => Delete(CloudSecretName);

    /// <summary>
    /// Deleting a file that does not exist does nothing; other failures are logged, not thrown.
    /// </summary>
    public void Delete(string login)
    {
        try
        {
            var path = PathFor(login);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex)
        {
            Log.Warn($"Не удалось удалить сохранённый пароль: {ex.Message}");
        }
    }
}

using System.Security.Cryptography;
using System.Text;
using KeySwitcher.Core.Models;

namespace KeySwitcher.Core.Storage;

/// <summary>
/// Пароли профилей: PBKDF2-HMAC-SHA256, 16 байт соли, 100 000 итераций,
/// константное сравнение.
/// </summary>
public static class PasswordHasher
{
    /// <summary>Итерации для новых паролей. На старые никогда не опираемся: берём из самой записи.</summary>
    public const int DefaultIterations = 100000;

    private const int SaltBytes = 16;
    private const int HashBytes = 32;

    public static ProfileAuth Create(string password, int iterations = DefaultIterations)
    {
        ArgumentNullException.ThrowIfNull(password);
        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        var hash = Derive(password, salt, iterations);
        return new ProfileAuth
        {
            Algo = "PBKDF2-SHA256",
            Iterations = iterations,
            Salt = Convert.ToBase64String(salt),
            Hash = Convert.ToBase64String(hash)
        };
    }

    public static bool Verify(string? password, ProfileAuth? auth)
    {
        if (password is null || auth is null || string.IsNullOrEmpty(auth.Salt) || string.IsNullOrEmpty(auth.Hash))
        {
            return false;
        }
        if (!string.Equals(auth.Algo, "PBKDF2-SHA256", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        try
        {
            var salt = Convert.FromBase64String(auth.Salt);
            var expected = Convert.FromBase64String(auth.Hash);
            // старые профили могли быть созданы с другим числом итераций —
            // проверяем с записанным, ограниченным разумными пределами
            var iterations = Math.Clamp(auth.Iterations, 10000, 1000000);
            // The derived length follows the stored hash, so records with a hash length other than
            // 32 bytes still compare.
            var actual = Derive(password, salt, iterations, expected.Length);
            return CryptographicOperations.FixedTimeEquals(expected, actual);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static byte[] Derive(string password, byte[] salt, int iterations, int length = HashBytes)
    {
        using var derive = new Rfc2898DeriveBytes(
            password, salt, iterations, HashAlgorithmName.SHA256);
        return derive.GetBytes(length);
    }

    /// <summary>
    /// Логин — он же часть имени объекта в бакете, поэтому допускается только
    /// проверенный набор символов: никаких / и \, краёвых пробелов, заглавных букв.
    /// </summary>
    public static string NormalizeLogin(string? raw)
    {
        // Trimming and lowercasing come before the checks, so " Ivan " becomes "ivan". The length
        // limit applies to the trimmed form.
        var login = (raw ?? string.Empty).Trim().ToLowerInvariant();
        if (login.Length == 0)
        {
            throw new ArgumentException("Логин не может быть пустым.");
        }
        foreach (var ch in login)
        {
            // Only ASCII letters, digits, '_', '-' and '.' are allowed, so no path separator can
            // reach the storage key or the cache folder name.
            var ok = ch is >= 'a' and <= 'z' or >= '0' and <= '9' or '_' or '-' or '.';
            if (!ok)
            {
                throw new ArgumentException(
                    "Логин может содержать только латинские буквы, цифры, точку, дефис и подчёркивание.");
            }
        }
        if (login.Length > 64)
        {
            throw new ArgumentException("Логин слишком длинный (максимум 64 символа).");
        }
        return login;
    }

    /// <summary>SHA-256 в строчном шестнадцатеричном виде.</summary>
    public static string Sha256Hex(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
}

using System.Text.Json.Serialization;

namespace KeySwitcher.Core.Models;

/// <summary>profile.json: учётка пользователя в облаке и в локальном кэше.</summary>
public sealed class ProfileDocument
{
    /// <summary>
    /// Missing in JSON leaves this empty rather than null.
    /// </summary>
    [JsonPropertyName("login")]
    public string Login { get; set; } = string.Empty;

    [JsonPropertyName("displayName")]
    public string? DisplayName { get; set; }

    /// <summary>
    /// If the JSON lacks a date, it deserialises to default(DateTimeOffset).
    /// </summary>
    [JsonPropertyName("createdAt")]
    public DateTimeOffset CreatedAt { get; set; }

    [JsonPropertyName("updatedAt")]
    public DateTimeOffset UpdatedAt { get; set; }

    /// <summary>
    /// Long, unlike int-based fields, so version numbers do not overflow in practice.
    /// </summary>
    [JsonPropertyName("version")]
    public long Version { get; set; }

    [JsonPropertyName("tags")]
    public List<string> Tags { get; set; } = new();

    [JsonPropertyName("auth")]
    public ProfileAuth? Auth { get; set; }

    /// <summary>Null — в профиле ещё нет блока исключений.</summary>
    [JsonPropertyName("appExceptions")]
    public List<AppExceptionRule>? AppExceptions { get; set; }
}

/// <summary>Хэш пароля профиля (см. PasswordHasher).</summary>
public sealed class ProfileAuth
{
    [JsonPropertyName("algo")]
    public string Algo { get; set; } = string.Empty;

    /// <summary>
    /// Stays 0 when the JSON lacks the field.
    /// </summary>
    [JsonPropertyName("iterations")]
    public int Iterations { get; set; }

    [JsonPropertyName("salt")]
    public string Salt { get; set; } = string.Empty;

    [JsonPropertyName("hash")]
    public string Hash { get; set; } = string.Empty;
}

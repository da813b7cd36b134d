/*
 * Serialized set of replacement rules for one profile, with a schema number, a version counter and
 * a timestamp. Upgrade runs after deserialization: it rejects newer schemas, fills in a missing
 * profile, list, ids and texts, then stamps the current schema. Clone copies each rule through
 * Replacement.Clone.
 */
using System.Text.Json.Serialization;

namespace KeySwitcher.Core.Models;

public sealed class ReplacementsFile
{
    public const int CurrentSchemaVersion = 1;

    [JsonPropertyName("schema_version")]
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;

    [JsonPropertyName("profile")]
    public string Profile { get; set; } = string.Empty;

    [JsonPropertyName("version")]
    public long Version { get; set; }

    [JsonPropertyName("updated_at")]
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;

    [JsonPropertyName("replacements")]
    public List<Replacement> Replacements { get; set; } = new();

    /// <summary>True, если в файле нет ни одной подстановки.</summary>
    [JsonIgnore]
    public bool IsEmpty => Replacements.Count == 0;

    /// <summary>
    /// A fresh profile starts at Version 0 with an empty rule list.
    /// </summary>
    public static ReplacementsFile CreateEmpty(string login) => new()
    {
        Profile = login,
        Version = 0,
        UpdatedAt = DateTimeOffset.UtcNow,
        Replacements = new List<Replacement>(),
    };

    /// <summary>Глубокая копия.</summary>
    public ReplacementsFile Clone() => new()
    {
        SchemaVersion = SchemaVersion,
        Profile = Profile,
        Version = Version,
        UpdatedAt = UpdatedAt,
        Replacements = Replacements.Select(r => r.Clone()).ToList(),
    };

    /// <summary>Нормализация/миграция после десериализации.</summary>
    public static ReplacementsFile Upgrade(ReplacementsFile file, string fallbackProfile)
    {
        // A file written by a newer schema is refused here rather than being normalized and saved
        // as schema 1.
        if (file.SchemaVersion > CurrentSchemaVersion)
            throw new NotSupportedException(
                $"replacements.json schema_version={file.SchemaVersion} is newer than supported {CurrentSchemaVersion}. Update KeySwitcher.");

        if (string.IsNullOrWhiteSpace(file.Profile))
            file.Profile = fallbackProfile;

        // A JSON "replacements": null deserializes to a null list.
        file.Replacements ??= new List<Replacement>();
        foreach (var r in file.Replacements)
        {
            // Without distinct ids, ExpansionEngine.Load would group all blank-id rules together
            // and keep only the first.
            if (string.IsNullOrWhiteSpace(r.Id))
                r.Id = Guid.NewGuid().ToString("D");
            r.Trigger ??= string.Empty;
            r.Phrase ??= string.Empty;
        }

        file.SchemaVersion = CurrentSchemaVersion;
        return file;
    }
}

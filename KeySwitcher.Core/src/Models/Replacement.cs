using System.Text.Json.Serialization;

namespace KeySwitcher.Core.Models;

/// <summary>Одно правило автозамены: триггер → фраза.</summary>
public sealed class Replacement
{
    /// <summary>
    /// Each new instance gets a fresh Guid; an "id" present in JSON replaces it, and duplicate Ids
    /// are resolved by the engine keeping the first.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = Guid.NewGuid().ToString("D");

    [JsonPropertyName("trigger")]
    public string Trigger { get; set; } = string.Empty;

    [JsonPropertyName("phrase")]
    public string Phrase { get; set; } = string.Empty;

    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// JSON names here are snake_case, unlike the other models; renaming them orphans existing
    /// files.
    /// </summary>
    [JsonPropertyName("case_sensitive")]
    public bool CaseSensitive { get; set; }

    [JsonPropertyName("word_boundary")]
    public bool WordBoundary { get; set; } = true;

    /// <summary>Непустой триггер и непустая фраза.</summary>
    [JsonIgnore]
    public bool IsValid => !string.IsNullOrWhiteSpace(Trigger) && !string.IsNullOrEmpty(Phrase);

    /// <summary>
    /// A shallow copy is independent because all members are strings or bools.
    /// </summary>
    public Replacement Clone() => (Replacement)MemberwiseClone();
}

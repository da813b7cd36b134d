using System.Text.Json.Serialization;

namespace KeySwitcher.Core.Models;

/// <summary>Программа, в которой автозамена не работает. Пустые поля не участвуют в сравнении.</summary>
public sealed class AppExceptionRule
{
    [JsonPropertyName("processName")]
    public string? ProcessName { get; set; }

    [JsonPropertyName("path")]
    public string? Path { get; set; }

    [JsonPropertyName("windowClass")]
    public string? WindowClass { get; set; }

    [JsonPropertyName("note")]
    public string? Note { get; set; }

    /// <summary>
    /// When "enabled" is absent from JSON, the rule stays active.
    /// </summary>
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// A shallow copy is enough because every member is a string or a bool.
    /// </summary>
    public AppExceptionRule Clone() => (AppExceptionRule)MemberwiseClone();
}

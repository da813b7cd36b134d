/*
 * Serializable sync bookkeeping with snake_case JSON names: a dirty flag, a base version number,
 * and an optional last sync time and status text.
 */
using System.Text.Json.Serialization;

namespace KeySwitcher.Core.Models;

public sealed class SyncStateFile
{
    [JsonPropertyName("dirty")]
    public bool Dirty { get; set; }

    [JsonPropertyName("base_version")]
    public long BaseVersion { get; set; }

    [JsonPropertyName("last_sync_at")]
    public DateTimeOffset? LastSyncAt { get; set; }

    [JsonPropertyName("last_status")]
    public string? LastStatus { get; set; }
}

/*
 * Holds one capture of a ground station window: identity, capture time, version, read state or
 * error, named field values and the list of controls. ToJson serializes it with the shared
 * camelCase options.
 */
using System.Text.Json;

namespace Veltadex.SelfCheck;

public sealed class LiveMissionSnapshot
{
    public string SnapshotId { get; init; } = Guid.NewGuid().ToString("N");
    public DateTimeOffset CapturedAt { get; init; } = DateTimeOffset.UtcNow;
    public string StationId { get; init; } = "";
    public string StationName { get; init; } = "";
    public string WindowTitle { get; init; } = "";
    public string ExecutablePath { get; init; } = "";
    public int? ProcessId { get; init; }
    public GroundStationVersionInfo Version { get; init; } = new("", "", "", false, "unknown", "未知版本");
    public string ReadState { get; init; } = "captured";
    public string? Error { get; init; }
    /// <summary>
    /// Field keys ignore case, so a lookup for "Altitude" finds a value stored as "altitude".
    /// </summary>
    public Dictionary<string, string> Fields { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    public List<LiveControlSnapshot> Controls { get; init; } = [];

    public string ToJson() => JsonSerializer.Serialize(this, LiveObservationJson.Options);
}

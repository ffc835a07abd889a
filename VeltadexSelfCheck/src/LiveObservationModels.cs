/*
 * Data shapes for a live observation of a ground station. A mission snapshot copies the detection
 * details and carries the fields and control records read from the screen. A session collects
 * snapshots and field-change diffs and writes itself out as one JSON file. Snapshots and sessions
 * both serialize with the shared options in LiveObservationJson.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Veltadex.SelfCheck;

public sealed record LiveControlSnapshot(
    string Key,
    string ControlType,
    string Name,
    string AutomationId,
    string ClassName,
    string Value,
    int Left,
    int Top,
    int Width,
    int Height,
    bool IsOffscreen);

public sealed class LiveMissionSnapshot
{
    /// <summary>
    /// Each instance gets a fresh GUID in "N" format, which is 32 hex digits with no hyphens,
    /// unless an initializer sets one.
    /// </summary>
    public string SnapshotId { get; init; } = Guid.NewGuid().ToString("N");

    public DateTimeOffset CapturedAt { get; init; } = DateTimeOffset.UtcNow;

    public string StationId { get; init; } = "";

    public string StationName { get; init; } = "";

    public int? ProcessId { get; init; }

    public string WindowTitle { get; init; } = "";

    public string ExecutablePath { get; init; } = "";

    public GroundStationVersionInfo Version { get; init; } = new("", "", "", false, "unknown", "未知版本");

    public string ReadState { get; init; } = "captured";

    /// <summary>
    /// The case-insensitive comparer only applies to this default, because FromDetection replaces
    /// the dictionary with whatever the caller built.
    /// </summary>
    public Dictionary<string, string> Fields { get; init; } = new(StringComparer.OrdinalIgnoreCase);

    public List<LiveControlSnapshot> Controls { get; init; } = [];

    public string? Error { get; init; }

    /// <summary>
    /// SnapshotId and CapturedAt keep their defaults, so the capture time is the moment this
    /// factory runs. The fields and controls collections are stored by reference, not copied.
    /// </summary>
    public static LiveMissionSnapshot FromDetection(
        GroundStationDetectionResult detection,
        string readState,
        string? error,
        Dictionary<string, string> fields,
        List<LiveControlSnapshot> controls) => new()
    {
        StationId = detection.StationId,
        StationName = detection.DisplayName,
        ProcessId = detection.ProcessId,
        WindowTitle = detection.WindowTitle,
        ExecutablePath = detection.ExecutablePath,
        Version = detection.Version,
        ReadState = readState,
        Error = error,
        Fields = fields,
        Controls = controls
    };

    public string ToJson()
    {
        return JsonSerializer.Serialize(this, LiveObservationJson.Options);
    }
}

public sealed record MissionDiff(
    DateTimeOffset OccurredAt,
    string Kind,
    string Key,
    string? PreviousValue,
    string? CurrentValue,
    string Confidence,
    string Source);

public sealed class LiveObservationSession
{
    public string SessionId { get; init; } = Guid.NewGuid().ToString("N");

    public DateTimeOffset StartedAt { get; init; } = DateTimeOffset.UtcNow;

    public DateTimeOffset? StoppedAt { get; set; }

    public string StationId { get; init; } = "";

    public string StationName { get; init; } = "";

    public GroundStationDetectionResult Detection { get; init; } = GroundStationDetectionResult.NotRunning("");

    public LiveMissionSnapshot? InitialSnapshot { get; set; }

    public LiveMissionSnapshot? LatestSnapshot { get; set; }

    public List<LiveMissionSnapshot> Snapshots { get; init; } = [];

    public List<MissionDiff> Diffs { get; init; } = [];

    public string SaveTo(string directory)
    {
        Directory.CreateDirectory(directory);
        // The stop time is filled only when it is still unset, so a time already stamped by the
        // service is kept.
        StoppedAt ??= DateTimeOffset.UtcNow;
        // The file name is StationId, then StartedAt as yyyyMMdd-HHmmss, then the first 8
        // characters of SessionId. This needs a SessionId of at least 8 characters, which the
        // default 32-character GUID meets.
        string target = Path.Combine(directory, $"{StationId}-{StartedAt:yyyyMMdd-HHmmss}-{SessionId[..8]}.json");
        // WriteAllText replaces any existing file at the same path.
        File.WriteAllText(target, JsonSerializer.Serialize(this, LiveObservationJson.Options));
        return target;
    }
}

public static class LiveObservationJson
{
    /// <summary>
    /// Web defaults already use camelCase names and case-insensitive reading, and indentation makes
    /// saved sessions readable as text.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };
}

/*
 * Records one observation run for a station: its detection result, its first and latest snapshots,
 * every capture and the diffs between them. SaveTo writes the whole session into a directory as
 * indented camelCase JSON and returns the file path.
 */
using System.Text.Json;

namespace Veltadex.SelfCheck;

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
        // The stop time is set only if still empty and before serializing, so every saved file
        // carries one.
        StoppedAt ??= DateTimeOffset.UtcNow;
        // The file name joins the station id, the start time to the second and the first eight
        // characters of SessionId, so SessionId must be at least eight characters long.
        var path = Path.Combine(directory, $"{StationId}-{StartedAt:yyyyMMdd-HHmmss}-{SessionId[..8]}.json");
        File.WriteAllText(path, JsonSerializer.Serialize(this, LiveObservationJson.Options));
        return path;
    }
}

public static class LiveObservationJson
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };
}

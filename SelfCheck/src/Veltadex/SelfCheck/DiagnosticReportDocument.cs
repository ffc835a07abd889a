/*
 * Defines immutable records that System.Text.Json maps to a snake_case JSON diagnostic report. The
 * report nests station, mission and check records plus source and station-candidate lists, and
 * each station nests a version record, so serializing the report writes the whole tree.
 */
using System.Text.Json.Serialization;

namespace Veltadex.SelfCheck;

/// <summary>
/// The property: target puts each JsonPropertyName on the generated property rather than on the
/// constructor parameter, which is where the serializer reads the JSON name.
/// </summary>
public sealed record DiagnosticReportDocument(
    [property: JsonPropertyName("schema")] string Schema,
    [property: JsonPropertyName("tool_version")] string ToolVersion,
    [property: JsonPropertyName("generated_at")] DateTimeOffset GeneratedAt,
    [property: JsonPropertyName("read_only")] bool ReadOnly,
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("station")] DiagnosticStationInfo Station,
    [property: JsonPropertyName("mission")] DiagnosticMissionInfo Mission,
    [property: JsonPropertyName("check")] DiagnosticCheckInfo Check)
{
    [JsonPropertyName("failure_code")]
    public string FailureCode { get; init; } = "";

    /// <summary>
    /// Defaults to "not_attempted" when no initializer sets it, so a report built without a scan
    /// still states that.
    /// </summary>
    [JsonPropertyName("scan_status")]
    public string ScanStatus { get; init; } = "not_attempted";

    /// <summary>
    /// Starts as an empty array rather than null, so the list is empty when none is set.
    /// </summary>
    [JsonPropertyName("sources")]
    public IReadOnlyList<DiagnosticSourceInfo> Sources { get; init; } = Array.Empty<DiagnosticSourceInfo>();

    [JsonPropertyName("station_candidates")]
    public IReadOnlyList<DiagnosticStationInfo> StationCandidates { get; init; } = Array.Empty<DiagnosticStationInfo>();
}

/// <summary>
/// Serves both as the report's Station and as each StationCandidates entry.
/// </summary>
public sealed record DiagnosticStationInfo(
    [property: JsonPropertyName("detected")] bool Detected,
    [property: JsonPropertyName("station_id")] string StationId,
    [property: JsonPropertyName("display_name")] string DisplayName,
    [property: JsonPropertyName("process_name")] string ProcessName,
    [property: JsonPropertyName("executable_name")] string ExecutableName,
    [property: JsonPropertyName("reason_code")] string ReasonCode,
    [property: JsonPropertyName("support_level")] string SupportLevel,
    [property: JsonPropertyName("version")] DiagnosticVersionInfo Version)
{
    [JsonPropertyName("metadata_reason_code")]
    public string MetadataReasonCode { get; init; } = "";
}

public sealed record DiagnosticVersionInfo(
    [property: JsonPropertyName("file_version")] string FileVersion,
    [property: JsonPropertyName("product_version")] string ProductVersion,
    [property: JsonPropertyName("detection_source")] string DetectionSource,
    [property: JsonPropertyName("is_verified")] bool IsVerified,
    [property: JsonPropertyName("display_text")] string DisplayText);

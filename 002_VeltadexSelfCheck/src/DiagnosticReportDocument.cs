namespace Veltadex.SelfCheck;

public sealed record DiagnosticReportDocument(
    string Schema,
    string ToolVersion,
    DateTimeOffset GeneratedAt,
    bool ReadOnly,
    string State,
    DiagnosticStationInfo Station,
    DiagnosticMissionInfo Mission,
    DiagnosticCheckInfo Check)
{
    public string FailureCode { get; init; } = "";

    /// <summary>
    /// Defaults describe a report built before any scan ran: no failure code, no sources, no
    /// candidates.
    /// </summary>
    public string ScanStatus { get; init; } = "not_attempted";

    public IReadOnlyList<DiagnosticSourceInfo> Sources { get; init; } = Array.Empty<DiagnosticSourceInfo>();

    public IReadOnlyList<DiagnosticStationInfo> StationCandidates { get; init; } = Array.Empty<DiagnosticStationInfo>();
}

/*
 * Immutable records carry a check report: status and message texts, station and mission details, a
 * count summary and per-item results. Init-only extras default to empty strings, an empty list or
 * null, so they can be left unset.
 */
using Veltadex.SelfCheck;

internal sealed record DesktopCheckReport
(
    string Schema,
    string Status,
    string FailureCode,
    string Headline,
    string Message,
    string QuestionTitle,
    string QuestionText,
    string Station,
    string MissionName,
    DateTimeOffset CheckedAt,
    DesktopCheckSummary Summary,
    IReadOnlyList<DesktopCheckItem> Items)
{
    /// <summary>
    /// Nullable, so the detection flag can stay unset, which is distinct from true or false.
    /// </summary>
    public bool? StationDetected { get; init; }
    public string StationReasonCode { get; init; } = "";
    public string StationMetadataReasonCode { get; init; } = "";
    /// <summary>
    /// Defaults to an empty array, so readers can enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<MissionCandidate> MissionCandidates { get; init; } = Array.Empty<MissionCandidate>();
    public DiagnosticReportDocument? Diagnostic { get; init; }
}

internal sealed record DesktopCheckSummary
(
    int Pass,
    int Error,
    int Warning,
    int Incomplete,
    int Total);

internal sealed record DesktopCheckItem
(
    string Key,
    string Label,
    string Expected,
    string Actual,
    string Status,
    string Suggestion,
    string Position,
    string Difference,
    string MajorCategory,
    string ErrorCategory,
    bool AutoClassified)
{
    public string FailureCode { get; init; } = "";
}

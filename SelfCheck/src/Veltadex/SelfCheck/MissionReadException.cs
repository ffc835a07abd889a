/*
 * Describes a failed mission read with a user-facing message, a technical message and a failure
 * code, plus optional station, source and candidate missions set at construction.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Veltadex.SelfCheck;

public sealed record MissionCandidate(int MissionRecordId, string MissionName, string SelectionToken);

/// <summary>
/// The technical message also becomes the base Exception.Message, and the failure code defaults to
/// "read_failed".
/// </summary>
public sealed class MissionReadException(string userMessage, string technicalMessage, string failureCode = "read_failed") : Exception(technicalMessage)
{
    public string UserMessage { get; } = userMessage;
    public string TechnicalMessage { get; } = technicalMessage;
    public string FailureCode { get; } = failureCode;
    public string Station { get; init; } = "";
    public string MissionSource { get; init; } = "";
    /// <summary>
    /// Defaults to an empty list rather than null.
    /// </summary>
    public IReadOnlyList<MissionCandidate> MissionCandidates { get; init; } = [];
}

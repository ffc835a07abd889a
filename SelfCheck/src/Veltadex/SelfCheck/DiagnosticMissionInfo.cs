/*
 * Immutable records that carry self-check results: one describes a mission data source and its
 * shape, the other tallies check outcomes.
 */
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Veltadex.SelfCheck;

/// <summary>
/// Record equality compares every member, but FieldNames compares by list reference, not by
/// contents.
/// </summary>
public sealed record DiagnosticMissionInfo(
    string State,
    string FailureCode,
    string SourcePath,
    string? SourceType,
    string? TableName,
    string? JsonField,
    string? StructureFingerprint,
    IReadOnlyList<string>? FieldNames,
    int? CandidateTaskCount,
    int? ReadableTaskCount,
    bool? MultipleCandidateSources);

/// <summary>
/// Total is stored as given and is not computed from Pass, Error, Warning and Incomplete.
/// </summary>
public sealed record DiagnosticCheckInfo(
    string Status,
    int Pass,
    int Error,
    int Warning,
    int Incomplete,
    int Total);

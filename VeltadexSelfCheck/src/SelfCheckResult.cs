/*
 * Immutable records for a self-check outcome: one result with session, question, station and
 * timestamp holds a read-only list of item results, and each record adds optional init-only
 * details beyond its positional constructor.
 */
using System;
using System.Collections.Generic;

namespace Veltadex.SelfCheck;

public sealed record SelfCheckResultItem(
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

public sealed record SelfCheckResult(
	string Schema,
	string SessionId,
	string QuestionId,
	string Status,
	string Station,
	DateTimeOffset CheckedAt,
	IReadOnlyList<SelfCheckResultItem> Items)
{
	public string FailureCode { get; init; } = "";
	/// <summary>
	/// Stays null unless set, which is distinct from an explicit false.
	/// </summary>
	public bool? StationDetected { get; init; }
	public string StationReasonCode { get; init; } = "";
	public string StationMetadataReasonCode { get; init; } = "";
}

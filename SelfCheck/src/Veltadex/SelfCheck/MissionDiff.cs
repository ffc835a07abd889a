/*
 * One change to a keyed value between two readings, with its confidence and source.
 */
namespace Veltadex.SelfCheck;

public sealed record MissionDiff(
    DateTimeOffset OccurredAt,
    string Kind,
    string Key,
    string PreviousValue,
    string CurrentValue,
    string Confidence,
    string Source);

/*
 * Turns a sequence of snapshots into change events only once a new value has held for a set number
 * of consecutive counted samples. Only snapshots in the "captured" state count, and only non-blank
 * fields whose keys start with "field." or "waypoint.". The first counted snapshot sets a silent
 * baseline. After that, a key's candidate value must reach the threshold and differ from its
 * confirmed value to produce a "fieldChanged" diff.
 */
namespace Veltadex.SelfCheck;

public sealed class LiveObservationStabilityTracker
{
    public const int DefaultStableSampleCount = 2;

    private readonly int _stableSampleCount;
    private readonly string _source;
    /// <summary>
    /// Per key, the latest value and how many consecutive counted snapshots have shown it.
    /// </summary>
    private readonly Dictionary<string, CandidateValue> _candidates = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The last value accepted as stable for each key. Entries are never removed, so a key that
    /// vanishes and returns is compared with its old value.
    /// </summary>
    private readonly Dictionary<string, string> _confirmedValues = new(StringComparer.OrdinalIgnoreCase);
    private bool _hasBaseline;

    public LiveObservationStabilityTracker(
        int stableSampleCount = DefaultStableSampleCount,
        string source = "WKDES.UIAutomation.stable")
    {
        // A threshold of 1 reports a change on first sight.
        if (stableSampleCount < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(stableSampleCount));
        }

        _stableSampleCount = stableSampleCount;
        _source = string.IsNullOrWhiteSpace(source) ? "unknown.stable" : source;
    }

    public IReadOnlyList<MissionDiff> Observe(LiveMissionSnapshot snapshot)
    {
        // Skipped snapshots neither count nor reset streaks, so a failed read between two equal
        // readings does not break the run.
        if (!string.Equals(snapshot.ReadState, "captured", StringComparison.OrdinalIgnoreCase))
        {
            return Array.Empty<MissionDiff>();
        }

        List<MissionDiff> diffs = [];
        List<KeyValuePair<string, string>> visibleFields = snapshot.Fields
            .Where(pair => IsBusinessFieldKey(pair.Key) && !string.IsNullOrWhiteSpace(pair.Value))
            .ToList();
        HashSet<string> visibleKeys = visibleFields.Select(pair => pair.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A key missing from this snapshot loses its streak and restarts at 1 when it reappears.
        // ToList copies the keys so the dictionary can be changed while looping.
        foreach (string key in _candidates.Keys.Where(key => !visibleKeys.Contains(key)).ToList())
        {
            _candidates.Remove(key);
        }

        if (!_hasBaseline)
        {
            foreach (KeyValuePair<string, string> pair in visibleFields)
            {
                _confirmedValues[pair.Key] = pair.Value;
                // Baseline candidates start at the threshold. A repeated unchanged value then
                // passes the check but matches the confirmed value, so no diff is produced.
                _candidates[pair.Key] = new CandidateValue(pair.Value, _stableSampleCount);
            }

            _hasBaseline = true;
            return diffs;
        }

        foreach (KeyValuePair<string, string> pair in visibleFields)
        {
            // With a threshold of 2 and "A" confirmed, a reading of "B" gives (B,1) and is
            // skipped. A second "B" gives (B,2), which emits A→B. A returning "A" in between would
            // reset to (A,1).
            CandidateValue candidate = _candidates.TryGetValue(pair.Key, out CandidateValue? current)
                && string.Equals(current.Value, pair.Value, StringComparison.Ordinal)
                ? current with { Count = current.Count + 1 }
                : new CandidateValue(pair.Value, 1);
            _candidates[pair.Key] = candidate;

            if (candidate.Count < _stableSampleCount)
            {
                continue;
            }

            if (_confirmedValues.TryGetValue(pair.Key, out string? previous))
            {
                if (!string.Equals(previous, candidate.Value, StringComparison.Ordinal))
                {
                    _confirmedValues[pair.Key] = candidate.Value;
                    diffs.Add(new MissionDiff(
                        snapshot.CapturedAt,
                        "fieldChanged",
                        pair.Key,
                        previous,
                        candidate.Value,
                        "captured",
                        _source));
                }
            }
            else
            {
                // A key first seen after the baseline is adopted silently once stable, with no
                // diff.
                _confirmedValues[pair.Key] = candidate.Value;
            }
        }

        return diffs;
    }

    /// <summary>
    /// The prefix match ignores case, like the dictionaries.
    /// </summary>
    public static bool IsBusinessFieldKey(string key)
    {
        return key.StartsWith("field.", StringComparison.OrdinalIgnoreCase)
            || key.StartsWith("waypoint.", StringComparison.OrdinalIgnoreCase);
    }

    private sealed record CandidateValue(string Value, int Count);
}

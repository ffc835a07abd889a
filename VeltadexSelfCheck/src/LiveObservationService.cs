/*
 * Runs one observation session at a time. Start opens a session with a fresh stability tracker.
 * Capture reads a snapshot and records it, along with any diffs the tracker confirms. StopAndSave
 * writes the session to disk and clears it. One lock guards the session and tracker fields.
 */
using System.IO;

namespace Veltadex.SelfCheck;

public sealed class LiveObservationService
{
    private readonly WkdesLiveMissionReader _wkdesReader = new();
    private readonly object _gate = new();
    private LiveObservationSession? _session;
    private LiveObservationStabilityTracker? _stabilityTracker;

    public LiveObservationSession? CurrentSession
    {
        get
        {
            lock (_gate)
            {
                return _session;
            }
        }
    }

    /// <summary>
    /// Any session already running is replaced without being saved.
    /// </summary>
    public LiveObservationSession Start(string stationId, GroundStationDetectionResult detection)
    {
        GroundStationDefinition station = GroundStationCatalog.Resolve(stationId);
        LiveObservationSession session = new()
        {
            StationId = station.Id,
            StationName = station.DisplayName,
            Detection = detection
        };

        lock (_gate)
        {
            _session = session;
            _stabilityTracker = new LiveObservationStabilityTracker();
        }

        return session;
    }

    public LiveMissionSnapshot Capture(GroundStationDetectionResult detection)
    {
        // Reading happens before the lock is taken, so the lock covers only the bookkeeping.
        // Stations other than WKDES get a "notCollected" placeholder, which the tracker ignores.
        LiveMissionSnapshot snapshot = string.Equals(detection.StationId, "WKDES", StringComparison.OrdinalIgnoreCase)
            ? _wkdesReader.Read(detection)
            : LiveMissionSnapshot.FromDetection(detection, "notCollected", "当前地面站尚未接入实时读取适配器。", new(StringComparer.OrdinalIgnoreCase), []);

        lock (_gate)
        {
            // Without a session, the snapshot is still returned but nothing is recorded.
            if (_session is null)
            {
                return snapshot;
            }

            // The first recorded snapshot becomes the initial one even if its read state is not
            // "captured".
            _session.InitialSnapshot ??= snapshot;
            _session.LatestSnapshot = snapshot;
            _session.Snapshots.Add(snapshot);
            if (_stabilityTracker is not null)
            {
                foreach (MissionDiff diff in _stabilityTracker.Observe(snapshot))
                {
                    _session.Diffs.Add(diff);
                }
            }
        }

        return snapshot;
    }

    public string? StopAndSave(string? directory = null)
    {
        lock (_gate)
        {
            if (_session is null)
            {
                return null;
            }

            _session.StoppedAt = DateTimeOffset.UtcNow;
            // With no directory given, files go to
            // LocalApplicationData/Veltadex/SelfCheck/observations.
            string target = directory ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Veltadex",
                "SelfCheck",
                "observations");
            // If SaveTo throws, the reset lines below never run, so the session stays open and can
            // be saved again.
            string path = _session.SaveTo(target);
            _session = null;
            _stabilityTracker = null;
            return path;
        }
    }
}

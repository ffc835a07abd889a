/*
 * Drives DesktopCheckBridge end to end against the example task and missions and a WKDES stub
 * process, then asserts on the JSON report it writes. Each test owns a fresh temporary folder, and
 * Dispose stops any stub before deleting that folder. RunBridge always passes the example task and
 * a new result path, checks the exit code and returns a detached copy of the report.
 */
using System.Diagnostics;
using System.Text.Json;
using Veltadex.SelfCheck;

namespace Veltadex.SelfCheck.Tests;

/// <summary>
/// Runs the bridge as the program does. The tests share one class so that they never run while
/// another one has the ground station stand-in running.
/// </summary>
public sealed class LiveCheckTests : IDisposable
{
    /// <summary>
    /// The examples folder is five levels above the folder of the test binaries.
    /// </summary>
    private static readonly string Examples = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../examples"));
    /// <summary>
    /// xUnit creates a new instance per test, so every test gets its own folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
    private Process? _station;

    [Fact]
    public async Task FixtureCheckWritesTheReport()
    {
        // The exit code is 0 even though the check fails: the verdict is carried in the report,
        // not in the code.
        var report = await RunBridge(0, "--mission", Path.Combine(Examples, "mission.json"));

        Assert.Equal("failed", report.GetProperty("status").GetString());
        var items = report.GetProperty("items").EnumerateArray().ToList();
        Assert.Equal("pass", Item(items, "H点经纬度").GetProperty("status").GetString());
        Assert.Equal("pass", Item(items, "1点经纬度").GetProperty("status").GetString());
        var speed = Item(items, "水平速度");
        Assert.Equal("error", speed.GetProperty("status").GetString());
        Assert.Equal("水平速度错误", speed.GetProperty("errorCategory").GetString());
        // One error among five items is enough to make the whole report failed.
        Assert.Equal(1, report.GetProperty("summary").GetProperty("error").GetInt32());
        Assert.Equal(5, report.GetProperty("summary").GetProperty("total").GetInt32());
        // Reading the mission from a file rather than from a station shows in the diagnostic as
        // scan status fixture.
        Assert.Equal("fixture", report.GetProperty("diagnostic").GetProperty("scan_status").GetString());

        // Landing at H without an extra point is set with the Return action, which both items accept.
        var task = Path.Combine(_folder, "land-at-home.json");
        var mission = Path.Combine(_folder, "return.json");
        await File.WriteAllTextAsync(task, """{"schema":"veltadex.self-check.v1","expected":{"finishActionMode":"land","finishTargetKind":"home"}}""");
        await File.WriteAllTextAsync(mission, """{"finishAction":1}""");
        report = await RunBridge(0, "--task", task, "--mission", mission);
        Assert.Equal("pass", report.GetProperty("status").GetString());
        Assert.Equal(2, report.GetProperty("summary").GetProperty("pass").GetInt32());
    }

    [Fact]
    public async Task LiveCheckWithoutStationIsIncomplete()
    {
        // With no mission given and no stub running, no candidate path reaches the scanner, yet a
        // report is still written.
        var report = await RunBridge(0);

        Assert.Equal("incomplete", report.GetProperty("status").GetString());
        Assert.Equal("station_not_running", report.GetProperty("failureCode").GetString());
        Assert.Equal("no_candidate_sources", report.GetProperty("diagnostic").GetProperty("scan_status").GetString());
    }

    [Fact]
    public async Task LiveCheckReadsTheStationsSavedMissions()
    {
        // The stub saves both examples, which become rows 1 and 2 of its mission table.
        await StartStation("mission.json", "mission-fixed.json");

        var ambiguous = await RunBridge(0);
        Assert.Equal("incomplete", ambiguous.GetProperty("status").GetString());
        Assert.Equal("multiple_missions", ambiguous.GetProperty("failureCode").GetString());
        Assert.Equal(["1", "2"], ambiguous.GetProperty("missionCandidates").EnumerateArray().Select(candidate => candidate.GetProperty("selectionToken").GetString()));

        // Token 2 selects the second saved example, whose check passes.
        var chosen = await RunBridge(0, "--mission-token", "2");
        Assert.Equal("pass", chosen.GetProperty("status").GetString());
        Assert.Equal("练习航线（已改正）", chosen.GetProperty("missionName").GetString());
        var diagnostic = chosen.GetProperty("diagnostic");
        Assert.True(diagnostic.GetProperty("station").GetProperty("detected").GetBoolean());
        var source = Assert.Single(diagnostic.GetProperty("sources").EnumerateArray());
        Assert.EndsWith("missions.db", source.GetProperty("source_path").GetString());
        // The reported path is redacted: it keeps the file name but contains no forward slash.
        Assert.DoesNotContain("/", source.GetProperty("source_path").GetString()!);
        Assert.Equal("missions", source.GetProperty("table_name").GetString());
        Assert.Equal(["content", "id", "name"], diagnostic.GetProperty("mission").GetProperty("fieldNames").EnumerateArray().Select(name => name.GetString()));
    }

    [Fact]
    public async Task UnusableArgumentsWriteNoReport()
    {
        var result = Path.Combine(_folder, "report.json");

        // The unknown option --reslt makes the arguments unusable, so the exit code is 2 and
        // nothing is written at the result path.
        Assert.Equal(2, await DesktopCheckBridge.RunAsync(["--task", Path.Combine(Examples, "task.json"), "--reslt", result]));
        Assert.False(File.Exists(result));
    }

    [Fact]
    public async Task ReaderFailsOnTheStationsSaveFile()
    {
        var reader = new MissionReadService();
        await StartStation();
        // Started with no missions, the stub leaves a save with nothing readable, and the failure
        // still names that file.
        var empty = await Assert.ThrowsAsync<MissionReadException>(() => reader.ReadAsync(null, "WKDES", ""));
        Assert.Equal("no_saved_mission", empty.FailureCode);
        Assert.EndsWith("missions.db", empty.MissionSource);

        await StartStation("mission.json");
        // Token 9 matches no rowid, so the single candidate, 1, is handed back.
        var missing = await Assert.ThrowsAsync<MissionReadException>(() => reader.ReadAsync(null, "WKDES", "9"));
        Assert.Equal("mission_not_found", missing.FailureCode);
        Assert.Equal("1", Assert.Single(missing.MissionCandidates).SelectionToken);

        // The lower-case id resolves to WKDES, and a blank token with only one mission selects it.
        var mission = await reader.ReadAsync(null, "wkdes", "");
        Assert.Equal(("WKDES", "missions", "content", "练习航线（速度未改）"), (mission.Station, mission.SourceTable, mission.SourceJsonField, mission.MissionName));
        Assert.Equal(6, mission.Number("speed"));
    }

    public void Dispose()
    {
        StopStation();
        Directory.Delete(_folder, true);
    }

    private async Task<JsonElement> RunBridge(int exitCode, params string[] extra)
    {
        // Each run writes into a new subfolder that does not exist yet, so reports never overwrite
        // each other.
        var result = Path.Combine(_folder, Guid.NewGuid().ToString("N"), "report.json");
        Assert.Equal(exitCode, await DesktopCheckBridge.RunAsync(["--task", Path.Combine(Examples, "task.json"), "--result", result, .. extra]));
        using var document = JsonDocument.Parse(await File.ReadAllTextAsync(result));
        // Cloned because the document is disposed on return.
        return document.RootElement.Clone();
    }

    private static JsonElement Item(IEnumerable<JsonElement> items, string label) =>
        items.Single(item => item.GetProperty("label").GetString() == label);

    /// <summary>
    /// Starts the WKDES stand-in built beside this project and waits until it has saved.
    /// </summary>
    private async Task StartStation(params string[] missions)
    {
        // Any previous stub is stopped first, so only one runs at a time.
        StopStation();
        // The stub's path is this test's output path with tests/SelfCheck.Tests replaced by
        // stubs/WKDES.
        var executable = Path.Combine(AppContext.BaseDirectory.Replace(Path.Combine("tests", "SelfCheck.Tests"), Path.Combine("stubs", "WKDES")), "WKDES");
        var start = new ProcessStartInfo(executable) { RedirectStandardOutput = true };
        foreach (var mission in missions)
        {
            start.ArgumentList.Add(Path.Combine(Examples, mission));
        }
        _station = Process.Start(start)!;
        // Standard output is redirected so this line can be awaited; if it does not start with
        // WKDES, the test fails here.
        Assert.StartsWith("WKDES", await _station.StandardOutput.ReadLineAsync());
    }

    private void StopStation()
    {
        // Waiting after Kill makes sure the process is gone before the next one starts or the
        // folder is deleted.
        _station?.Kill();
        _station?.WaitForExit();
        _station?.Dispose();
        _station = null;
    }
}

/*
 * Tests for pieces of the desktop program: the local result server, the live observation stability
 * tracker, and coordinates inferred from a task answer flowing into the check engine.
 */
using System.Net;
using System.Text.Json;
using Veltadex.SelfCheck;

namespace Veltadex.SelfCheck.Tests;

public sealed class AppTests
{
    [Fact]
    public async Task ResultServerServesAPublishedResultByItsToken()
    {
        using var server = new LocalResultServer();
        var result = new SelfCheckResult("veltadex.self-check-result.v1", "session", "question", "pass", "华科尔", DateTimeOffset.UtcNow, []);
        // Publishing before Start fails; after Start the result is served by its token.
        Assert.False(server.Publish(result, "token"));
        Assert.True(server.Start());
        Assert.True(server.Publish(result, "token"));

        using var http = new HttpClient();
        using var found = await http.GetAsync($"http://127.0.0.1:{LocalResultServer.Port}/?token=token");
        Assert.Equal(HttpStatusCode.OK, found.StatusCode);
        // The wildcard CORS header lets a page from any origin read the result.
        Assert.Equal("*", Assert.Single(found.Headers.GetValues("Access-Control-Allow-Origin")));
        using var body = JsonDocument.Parse(await found.Content.ReadAsStringAsync());
        Assert.Equal("session", body.RootElement.GetProperty("sessionId").GetString());
        // An unknown token gets 404.
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync($"http://127.0.0.1:{LocalResultServer.Port}/?token=other")).StatusCode);
    }

    [Fact]
    public void StabilityTrackerReportsAChangeReadTwiceInARow()
    {
        var tracker = new LiveObservationStabilityTracker();
        LiveMissionSnapshot Read(string altitude, string state = "captured") => new() { ReadState = state, Fields = { ["field.altitude"] = altitude, ["title"] = altitude } };

        // 50 sets the baseline, 60 and 70 are each read once, and the uncertain 80 is ignored. The
        // next 70 is the second captured 70 in a row, so one change from 50 to 70 is reported, and
        // only for the field. key. A further 70 reports nothing.
        Assert.Empty(tracker.Observe(Read("50")));
        Assert.Empty(tracker.Observe(Read("60")));
        Assert.Empty(tracker.Observe(Read("70")));
        Assert.Empty(tracker.Observe(Read("80", "uncertain")));
        var change = Assert.Single(tracker.Observe(Read("70")));
        Assert.Equal(("field.altitude", "50", "70"), (change.Key, change.PreviousValue, change.CurrentValue));
        Assert.Empty(tracker.Observe(Read("70")));
    }

    [Fact]
    public void InferredCoordinatesReachTheCheckEngine()
    {
        // 30° 15' 36" and 120° 7' 12" without hemispheres give 30.26 and 120.12, the home point in
        // the mission, so the single coordinate item passes.
        var task = SelfCheckTaskParser.Parse("""
            {"schema":"veltadex.self-check.v1","expected":{},"h":{"answer":{"hPoint":{"lat":{"deg":30,"min":15,"sec":36},"lon":{"deg":120,"min":7,"sec":12}}}}}
            """)!;
        using var mission = JsonDocument.Parse("""{"home":{"lat":30.26,"lon":120.12}}""");
        // The snapshot is filled directly from the document's top-level properties, cloned before
        // the document is disposed.
        var snapshot = new MissionSnapshot { Values = mission.RootElement.EnumerateObject().ToDictionary(property => property.Name, property => property.Value.Clone()) };

        var item = Assert.Single(CheckEngine.Check(task.Expected, snapshot));
        Assert.Equal(("route.coordinate", "H点经纬度", CheckStatus.Pass), (item.Key, item.Label, item.Status));
        Assert.Equal("H点经纬度", Assert.Single(snapshot.CoordinateDisplayFields(task.Expected)).Label);

        // Landing at H without an extra point is set with the Return action, which both items accept.
        var landAtHome = SelfCheckTaskParser.Parse("""{"schema":"veltadex.self-check.v1","expected":{"finishActionMode":"land","finishTargetKind":"home"}}""")!;
        using var returning = JsonDocument.Parse("""{"finishAction":1}""");
        var items = CheckEngine.Check(landAtHome.Expected, new MissionSnapshot { Values = { ["finishAction"] = returning.RootElement.GetProperty("finishAction").Clone() } });
        Assert.Equal([CheckStatus.Pass, CheckStatus.Pass], items.Select(item => item.Status));
    }
}

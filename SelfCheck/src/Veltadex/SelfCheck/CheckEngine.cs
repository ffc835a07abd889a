/*
 * Compares a saved drone mission against the expected values for a task and produces a list of
 * graded check items (pass, warning, error or incomplete). Check is the entry point: it runs a
 * fixed sequence of sub-checks, and each one reads keys from ExpectedValues and MissionSnapshot
 * and appends to one shared results list. That sequence fixes the order of the output. Numeric
 * helpers compare scalar settings, and the coordinate helpers recompute distances and bearings
 * from latitude/longitude. Headline then turns the finished list into a one-line summary.
 */
using System.Text.Json;

namespace Veltadex.SelfCheck;

public static class CheckEngine
{
    /// <summary>
    /// Every sub-check skips itself when its expected key is absent, so the output holds only the
    /// items the task defines. A missing mission value gives an Incomplete item rather than an
    /// Error. The order of the calls below is the order of the returned items.
    /// </summary>
    public static IReadOnlyList<CheckItem> Check(ExpectedValues expected, MissionSnapshot mission)
    {
        var results = new List<CheckItem>();
        // Altitude and loops use the default exact comparison, so the tolerance of 0 passed here
        // has no effect and any nonzero difference is an Error.
        CompareNumber(results, expected, mission, "altitude", "mission.route_altitude", "航线高度", "m", 0, "请将航线高度修改为标准值。");
        // With exact set to false, a difference up to 0.1 m/s passes. For example, a target of 5
        // and an actual of 5.08 gives a delta of 0.08 and a Pass, while 5.2 gives an Error.
        CompareNumber(results, expected, mission, "speed", "mission.horizontal_speed", "水平速度", "m/s", 0.1, "请检查水平速度设置。", exact: false);
        CompareNumber(results, expected, mission, "verticalSpeed", "mission.vertical_speed", "垂直速度", "m/s", 0.1, "请检查垂直速度设置。", exact: false);
        CompareNumber(results, expected, mission, "loops", "mission.loops", "循环圈数", "圈", 0, "请检查循环设置。");
        // Checks three pairs of mission-only values against each other; no expected value is
        // involved.
        CheckPairedDefaults(results, mission);

        // The key stationPointCount takes precedence, and pointCount is the fallback.
        var pointCount = expected.Number("stationPointCount") ?? expected.Number("pointCount");
        if (pointCount.HasValue)
        {
            // For this station one extra waypoint is counted. An expected count of 9 is therefore
            // compared with a mission pointCount of 10.
            if (string.Equals(mission.Station, "HanKun", StringComparison.OrdinalIgnoreCase))
                pointCount += 1;
            CompareNumbers(results, "route.waypoint_count", "航点数量", pointCount.Value,
                mission.Number("pointCount"), "个", 0, "请检查避让点、闭合点及完成动作附加点。");
        }
        CheckHold(results, expected, mission);
        CheckAvoidPoint(results, expected, mission);
        CheckCoordinates(results, expected, mission);
        CheckHomeToAvoidSegment(results, expected, mission);
        CheckRouteSegments(results, expected, mission);
        CheckFinishAction(results, expected, mission);
        CheckClosure(results, expected, mission);
        // Each item passes through SelfCheckMetadata.Enrich before the list is returned.
        return results.Select(SelfCheckMetadata.Enrich).ToList();
    }

    private static void CheckPairedDefaults(List<CheckItem> results, MissionSnapshot mission)
    {
        CheckPair(results, mission, "returnAltitude", "altitude", "mission.return_altitude_consistency", "返航高度", "航线高度", "m");
        CheckPair(results, mission, "returnSpeed", "speed", "mission.return_speed_consistency", "返航速度", "水平速度", "m/s");
        CheckPair(results, mission, "descentSpeed", "verticalSpeed", "mission.descent_speed_consistency", "下降速度", "爬升速度", "m/s");
    }

    /// <summary>
    /// Adds an item only when both mission values exist. If either one is missing, nothing is
    /// reported at all; no Incomplete item is added.
    /// </summary>
    private static void CheckPair(List<CheckItem> results, MissionSnapshot mission,
        string firstKey, string secondKey, string key, string firstLabel, string secondLabel, string unit)
    {
        var first = mission.Number(firstKey);
        var second = mission.Number(secondKey);
        if (!first.HasValue || !second.HasValue) return;
        // The tolerance of 0.0001 absorbs floating-point noise, so 120 and 120.00005 count as
        // equal while 120 and 120.001 do not.
        bool ok = Math.Abs(first.Value - second.Value) < 0.0001;
        results.Add(new CheckItem(
            ok ? CheckStatus.Pass : CheckStatus.Error,
            key, firstLabel + "/" + secondLabel,
            "两者一致：" + Format(second.Value, unit),
            $"{firstLabel} {Format(first.Value, unit)}；{secondLabel} {Format(second.Value, unit)}",
            ok ? "默认参数一致。" : $"请将{firstLabel}与{secondLabel}设置为相同数值。"));
    }

    /// <summary>
    /// Error outranks incomplete, and incomplete outranks warning. For example, 2 errors and 1
    /// incomplete yields the combined message, while 0 errors, 1 incomplete and 3 warnings reports
    /// only the incomplete count.
    /// </summary>
    public static string Headline(IEnumerable<CheckItem> results)
    {
        var values = results.ToList();
        // The results list is materialised once, so each count below iterates the same snapshot
        // and does not re-enumerate the source.
        if (values.Count == 0) return "没有可检查的标准字段";
        int incomplete = values.Count(item => item.Status == CheckStatus.Incomplete);
        int error = values.Count(item => item.Status == CheckStatus.Error);
        int warning = values.Count(item => item.Status == CheckStatus.Warning);
        if (error > 0) return incomplete > 0 ? $"发现 {error} 项需要修改；{incomplete} 项未采集" : $"发现 {error} 项需要修改";
        if (incomplete > 0) return $"数据未采集完整（{incomplete} 项）";
        // The all-pass message shows the total item count, values.Count.
        return warning > 0 ? $"已完成检查，{warning} 项需要确认" : $"任务设置符合要求（{values.Count} 项通过）";
    }

    /// <summary>
    /// The same expectedKey is used to read both the expected value and the mission value. checkKey
    /// only names the resulting item.
    /// </summary>
    private static void CompareNumber(List<CheckItem> results, ExpectedValues expected, MissionSnapshot mission,
        string expectedKey, string checkKey, string label, string unit, double tolerance, string suggestion, bool exact = true)
    {
        if (!expected.Has(expectedKey)) return;
        CompareNumbers(results, checkKey, label, expected.Number(expectedKey), mission.Number(expectedKey), unit, tolerance,
            suggestion, exact);
    }

    /// <summary>
    /// A null target adds nothing. A null actual adds an Incomplete item. Otherwise the item is
    /// Pass or Error, depending on delta and on exact.
    /// </summary>
    private static void CompareNumbers(List<CheckItem> results, string key, string label, double? target,
        double? actual, string unit, double tolerance, string suggestion, bool exact = true)
    {
        if (!target.HasValue) return;
        if (!actual.HasValue)
        {
            results.Add(Incomplete(key, label, Format(target.Value, unit), "未采集", "请确认已保存航线后重新读取。"));
            return;
        }
        double delta = Math.Abs(actual.Value - target.Value);
        // An exact zero delta always passes. The tolerance is applied only when exact is false.
        bool ok = delta == 0 || (!exact && delta <= tolerance);
        results.Add(new CheckItem(ok ? CheckStatus.Pass : CheckStatus.Error, key, label,
            Format(target.Value, unit), Format(actual.Value, unit), ok ? "与标准答案一致。" : suggestion));
    }

    /// <summary>
    /// Requires hold1. An empty waypoint list yields one Incomplete item and skips the
    /// special-point check as well.
    /// </summary>
    private static void CheckHold(List<CheckItem> results, ExpectedValues expected, MissionSnapshot mission)
    {
        if (expected.Number("hold1") is not { } normal) return;
        var points = mission.Array("waypoints");
        if (points.Count == 0)
        {
            results.Add(Incomplete("mission.hold_time.normal", "停留时间", Format(normal, "s"), "未采集", "请保存当前航线后重新读取。"));
            return;
        }
        // When finishNeedsPoint is set, the last waypoint is the appended finish point and is left
        // out of the normal hold check. The point whose index equals holdPoint is also left out,
        // because hold2 checks it separately.
        bool needsPoint = expected.Bool("finishNeedsPoint");
        double? specialIndex = expected.Number("holdPoint");
        // The filter uses list position for the last-point test but the point's own index field
        // for the special-point test.
        var normalPoints = points.Where((point, index) =>
            !(needsPoint && index == points.Count - 1) && (!specialIndex.HasValue || Number(point, "index") != specialIndex.Value)).ToList();
        var holds = normalPoints.Select(point => Number(point, "hoverTime")).ToList();
        // An empty filtered list never passes; it is reported as Incomplete below.
        bool allNormalPointsPass = holds.Count > 0 && holds.All(value => value.HasValue && value.Value == normal);
        // If any hold is missing, the actual text says so. If all holds are equal, it gives one
        // summary such as "8 个航点均为 3 s". Otherwise it lists each point as its index field (or its
        // 1-based position in the filtered list) followed by its hold.
        string normalActual = holds.Count == 0 || holds.Any(value => !value.HasValue) ? "未采集完整停留时间" :
            holds.All(value => value!.Value == holds[0]!.Value) ? $"{normalPoints.Count} 个航点均为 {Format(holds[0]!.Value, "s")}" :
            string.Join("，", normalPoints.Select((point, index) =>
                $"{Number(point, "index") ?? index + 1}点 {Format(holds[index]!.Value, "s")}"));
        var normalStatus = holds.Count == 0 || holds.Any(value => !value.HasValue)
            ? CheckStatus.Incomplete
            : allNormalPointsPass ? CheckStatus.Pass : CheckStatus.Error;
        results.Add(new CheckItem(
            normalStatus,
            "mission.hold_time.normal", "停留时间", Format(normal, "s"), normalActual,
            allNormalPointsPass
                ? "所有正常航线航点均符合要求。"
                : "请将所有正常航线航点的停留时间设为标准值；完成动作附加点不参与此项检查。"));
        // Runs only when both holdPoint and hold2 are given. The point is located by its index
        // field, not by its position in the list.
        if (specialIndex is { } special && expected.Number("hold2") is { } specialHold)
        {
            var extra = points.FirstOrDefault(point => Number(point, "index") == special);
            // FirstOrDefault returns a default JsonElement whose ValueKind is Undefined when no
            // point matches; that case is mapped to null, so the item becomes Incomplete.
            double? hold = extra.ValueKind == JsonValueKind.Undefined ? null : Number(extra, "hoverTime");
            bool ok = hold.HasValue && hold.Value == specialHold;
            results.Add(new CheckItem(
                !hold.HasValue ? CheckStatus.Incomplete : ok ? CheckStatus.Pass : CheckStatus.Error,
                "mission.hold_time.special", $"{special:0} 点停留时间", Format(specialHold, "s"),
                hold.HasValue ? Format(hold.Value, "s") : "未采集",
                ok ? "该航点停留时间符合要求。" : $"请将 {special:0} 点停留时间设为标准值。"));
        }
    }

    /// <summary>
    /// Runs only when hasAvoidPoint is true and avoidAltitude is given. The avoid point is taken to
    /// be the first waypoint in the list.
    /// </summary>
    private static void CheckAvoidPoint(List<CheckItem> results, ExpectedValues expected, MissionSnapshot mission)
    {
        if (!expected.Bool("hasAvoidPoint")) return;
        if (expected.Number("avoidAltitude") is not { } expectedAltitude) return;
        var points = mission.Array("waypoints");
        double? avoidAltitude = points.Count > 0 ? Number(points[0], "altitude") : null;
        CompareNumbers(results, "route.avoid_point.altitude", "避让点高度", expectedAltitude, avoidAltitude, "m", 0,
            "避让点是软件 1 号点，请将其高度设为题目给定值。");
        // The H point altitude comes from the takeoff object and is compared against the same
        // expected avoid altitude, so both items share one target.
        var takeoff = mission.Object("takeoff");
        double? homeAltitude = takeoff.HasValue ? Number(takeoff.Value, "altitude") : null;
        CompareNumbers(results, "route.home.altitude", "H 点高度", expectedAltitude, homeAltitude, "m", 0,
            "有避让点时，H 点高度必须与避让点高度一致。");
    }

    /// <summary>
    /// Each entry in coordinateChecks names a point kind and expected coordinates. Entries without
    /// both latitude and longitude are skipped silently.
    /// </summary>
    private static void CheckCoordinates(List<CheckItem> results, ExpectedValues expected, MissionSnapshot mission)
    {
        var checks = expected.Array("coordinateChecks");
        if (checks.Count == 0) return;
        var points = mission.Array("waypoints");
        foreach (var (check, index) in checks.Select((value, index) => (value, index)))
        {
            string pointKind = Text(check, "point", "");
            double? latitude = Number(check, "latitude");
            double? longitude = Number(check, "longitude");
            if (!latitude.HasValue || !longitude.HasValue) continue;
            // target stays null when pointKind is neither H, avoid nor an integer, and that case
            // falls through to the Incomplete branch below.
            JsonElement? target = null;
            if (string.Equals(pointKind, "H", StringComparison.OrdinalIgnoreCase))
            {
                // The home object is preferred, with takeoff as the fallback.
                JsonElement? home = mission.Object("home") ?? mission.Object("takeoff");
                if (home.HasValue) target = home;
            }
            else if (string.Equals(pointKind, "avoid", StringComparison.OrdinalIgnoreCase))
            {
                target = points.Count > 0 ? points[0] : null;
            }
            else if (int.TryParse(pointKind, System.Globalization.NumberStyles.Integer,
                         System.Globalization.CultureInfo.InvariantCulture, out int stationIndex))
            {
                // 坐标校验里的 point 是自检站点 1-9。REVO/HX 航线可能在第 1 点
                // 增加软件 1 号避让点，因此同时尝试站点号与自检站点号。
                int missionIndex = stationIndex + (expected.Bool("hasAvoidPoint") == true ? 1 : 0);
                // Example with an avoid point: station "3" first looks for index 4, then index 3,
                // then falls back to the third list entry, points[2]. A failed FirstOrDefault
                // gives a JsonElement with ValueKind Undefined rather than null, which is why
                // every fallback tests ValueKind as well as HasValue.
                target = points.FirstOrDefault(item => Number(item, "index") == missionIndex);
                if ((!target.HasValue || target.Value.ValueKind == JsonValueKind.Undefined) &&
                    missionIndex != stationIndex)
                    target = points.FirstOrDefault(item => Number(item, "index") == stationIndex);
                // 根据官方题面，H 点不属于站点 1-9。HX 导出的航点没有独立
                // 索引字段，因此 1-9 从题库首个位置任务点开始，而不是从导出文件的第0项
                // （可能是 H 点）开始。
                if ((!target.HasValue || target.Value.ValueKind == JsonValueKind.Undefined) &&
                    stationIndex > 0 && stationIndex <= points.Count)
                    target = points[stationIndex - 1];
            }

            // The expected coordinates are formatted to six decimal places so the item shows them
            // next to the measured ones.
            string expectedText = FormatCoordinate(latitude.Value, longitude.Value);
            if (!target.HasValue || target.Value.ValueKind == JsonValueKind.Undefined)
            {
                results.Add(Incomplete("route.coordinate", pointKind + "点经纬度", expectedText, "未采集",
                    "请保存任务后重新读取，确认该点包含经纬度数据。"));
                continue;
            }
            // Both long (latitude/longitude) and short (lat/lon) property names are accepted, and
            // the long names win when both are present.
            double? actualLatitude = Number(target.Value, "latitude") ?? Number(target.Value, "lat");
            double? actualLongitude = Number(target.Value, "longitude") ?? Number(target.Value, "lon");
            if (!actualLatitude.HasValue || !actualLongitude.HasValue)
            {
                results.Add(Incomplete("route.coordinate", pointKind + "点经纬度", expectedText, "未采集",
                    "请确认地面站任务中的该航点已保存经纬度。"));
                continue;
            }
            double distance = CoordinateDistance(latitude.Value, longitude.Value, actualLatitude.Value, actualLongitude.Value);
            // A point passes when it lies within 0.5 m of the expected position, measured by the
            // great-circle distance.
            bool ok = distance <= 0.5;
            results.Add(new CheckItem(
                ok ? CheckStatus.Pass : CheckStatus.Error,
                "route.coordinate", pointKind + "点经纬度", expectedText,
                $"{FormatCoordinate(actualLatitude.Value, actualLongitude.Value)}（误差 {distance:F2} m）",
                ok ? "经纬度与题目标准一致。" : "请按题目条件修改该点经纬度。"));
        }
    }

    /// <summary>
    /// Expected segments are matched to mission segments by position in their arrays, not by the
    /// from and to values.
    /// </summary>
    private static void CheckRouteSegments(List<CheckItem> results, ExpectedValues expected, MissionSnapshot mission)
    {
        var routeChecks = expected.Array("routeSegments");
        if (routeChecks.Count == 0) return;
        var routeSegments = mission.Array("routeSegments");
        foreach (var (check, checkIndex) in routeChecks.Select((value, index) => (value, index)))
        {
            // Default labels come from the position. The third entry (checkIndex 2) with no from
            // or to becomes "3-4 航段".
            string from = Text(check, "from", (checkIndex + 1).ToString(System.Globalization.CultureInfo.InvariantCulture));
            string to = Text(check, "to", (checkIndex + 2).ToString(System.Globalization.CultureInfo.InvariantCulture));
            // 软件航向已在 Bridge 内按软件坐标系重新换算。
            double? heading = Number(check, "heading");
            double? distance = Number(check, "distance");
            if (!heading.HasValue || !distance.HasValue) continue;
            string fromLabel = Text(check, "fromLabel", from);
            string toLabel = Text(check, "toLabel", to);
            // If either fromLabel or toLabel is present, the arrow form is used. Otherwise the
            // dash form with from/to is used.
            string segmentLabel = check.TryGetProperty("fromLabel", out _) || check.TryGetProperty("toLabel", out _)
                ? fromLabel + "→" + toLabel + " 航段"
                : from + "-" + to + " 航段";
            string headingLabel = segmentLabel + " · 航向";
            string distanceLabel = segmentLabel + " · 距离";

            // When the mission has fewer segments than expected, both heading and distance are
            // reported as Incomplete for this entry.
            if (checkIndex >= routeSegments.Count)
            {
                AddIncompleteSegment(results, "route.segment.heading", headingLabel, $"{heading.Value:F1}°", "航向");
                AddIncompleteSegment(results, "route.segment.distance", distanceLabel, $"{distance.Value:F1} m", "距离");
                continue;
            }
            var segment = routeSegments[checkIndex];
            double? actualHeading = Number(segment, "heading");
            double? actualDistance = Number(segment, "distance");
            if (!actualHeading.HasValue)
                AddIncompleteSegment(results, "route.segment.heading", headingLabel, $"{heading.Value:F1}°", "航向");
            else
                AddHeadingResult(results, "route.segment.heading", headingLabel, heading.Value, actualHeading.Value);
            if (!actualDistance.HasValue)
                AddIncompleteSegment(results, "route.segment.distance", distanceLabel, $"{distance.Value:F1} m", "距离");
            else
                AddDistanceResult(results, "route.segment.distance", distanceLabel, distance.Value, actualDistance.Value);
        }
    }

    /// <summary>
    /// H 点到软件 1 号避让点的航段，按两点经纬度重算航向与距离。
    /// </summary>
    private static void CheckHomeToAvoidSegment(List<CheckItem> results, ExpectedValues expected, MissionSnapshot mission)
    {
        // Requires a homeToAvoidSegment object with both heading and distance; otherwise nothing
        // is added.
        var segment = expected.Object("homeToAvoidSegment");
        if (!segment.HasValue) return;
        double? expectedHeading = Number(segment.Value, "heading");
        double? expectedDistance = Number(segment.Value, "distance");
        if (!expectedHeading.HasValue || !expectedDistance.HasValue) return;
        string fromLabel = Text(segment.Value, "fromLabel", "H");
        string toLabel = Text(segment.Value, "toLabel", "避让点");
        string segmentLabel = fromLabel + "→" + toLabel + " 航段";
        string headingLabel = segmentLabel + " · 航向";
        string distanceLabel = segmentLabel + " · 距离";
        // Coordinate returns null for an object without usable coordinates, so home falls back to
        // takeoff when home lacks them.
        var start = Coordinate(mission.Object("home")) ?? Coordinate(mission.Object("takeoff"));
        var points = mission.Array("waypoints");
        var second = points.FirstOrDefault(point => Number(point, "index") == 1);
        // The end point is the waypoint whose index is 1. When none has that index, it falls back
        // to the first list entry, or null when the list is empty.
        var end = Coordinate(second.ValueKind == JsonValueKind.Undefined ? points.Count > 0 ? points[0] : null : (JsonElement?)second);
        if (!start.HasValue || !end.HasValue)
        {
            AddIncompleteSegment(results, "route.home_to_avoid.heading", headingLabel, $"{Math.Round(expectedHeading.Value)}°", "航向",
                $"请确认任务已保存，并且 H 点和软件 1 号避让点都包含经纬度。");
            AddIncompleteSegment(results, "route.home_to_avoid.distance", distanceLabel, $"{expectedDistance.Value:F1} m", "距离",
                $"请确认任务已保存，并且 H 点和软件 1 号避让点都包含经纬度。");
            return;
        }
        // Heading and distance are computed from the two coordinate objects rather than read from
        // stored segment data.
        double? actualHeading = CoordinateBearing(start.Value, end.Value);
        double? actualDistance = CoordinateDistance(start.Value, end.Value);
        if (!actualHeading.HasValue) AddIncompleteSegment(results, "route.home_to_avoid.heading", headingLabel, $"{Math.Round(expectedHeading.Value)}°", "航向", "请确认任务已保存且航段完整。");
        else AddHeadingResult(results, "route.home_to_avoid.heading", headingLabel, expectedHeading.Value, actualHeading.Value);
        if (!actualDistance.HasValue) AddIncompleteSegment(results, "route.home_to_avoid.distance", distanceLabel, $"{expectedDistance.Value:F1} m", "距离", "请确认任务已保存且航段完整。");
        else AddDistanceResult(results, "route.home_to_avoid.distance", distanceLabel, expectedDistance.Value, actualDistance.Value);
    }

    /// <summary>
    /// Position and Difference are filled in so that segment items carry the same extra fields as
    /// the heading and distance results.
    /// </summary>
    private static void AddIncompleteSegment(List<CheckItem> results, string key, string label, string expected,
        string field, string suggestion = "请确认任务已保存且航段完整。")
    {
        results.Add(new CheckItem(CheckStatus.Incomplete, key, label, expected, "未采集", suggestion)
        {
            Position = label,
            Difference = field + "未采集"
        });
    }

    private static void AddHeadingResult(List<CheckItem> results, string key, string label, double targetHeading, double actualHeading)
    {
        // The absolute difference is folded into the range 0–180. For a target of 358° and an
        // actual of 2°, the difference is 356, which becomes 4.
        double delta = Math.Abs(targetHeading - actualHeading) % 360;
        if (delta > 180) delta = 360 - delta;
        // Up to 2° is a Pass, above 2° up to 5° is a Warning, and anything larger is an Error. The
        // 4° example above is therefore a Warning.
        CheckStatus status = delta <= 2 ? CheckStatus.Pass : delta <= 5 ? CheckStatus.Warning : CheckStatus.Error;
        string actual = $"按航点经纬度重算：{actualHeading:F1}°（航向差 {delta:F1}°）";
        // A difference under 0.05° gets the plain "consistent" wording; other passes state the
        // difference explicitly.
        string suggestion = status switch
        {
            CheckStatus.Pass => delta < 0.05
                ? "按航点经纬度重算后与标准航向一致，判定正确。"
                : $"航向差 {delta:F1}°，在允许误差 ±2° 内，判定正确。",
            CheckStatus.Warning => $"航向差 {delta:F1}°，接近允许边界，请人工确认航向和点位。",
            _ => $"请调整该航段航向为 {targetHeading:F1}°。"
        };
        results.Add(new CheckItem(status, key, label, $"{targetHeading:F1}°", actual, suggestion)
        {
            Position = label,
            Difference = $"航向差 {delta:F1}°"
        });
    }

    private static void AddDistanceResult(List<CheckItem> results, string key, string label, double targetDistance, double actualDistance)
    {
        double delta = Math.Abs(targetDistance - actualDistance);
        // The tolerance is the larger of 8 m and 8 % of the target. A 50 m target allows 8 m, and
        // a 200 m target allows 16 m.
        double tolerance = Math.Max(8, targetDistance * 0.08);
        CheckStatus status = delta <= tolerance ? CheckStatus.Pass : CheckStatus.Error;
        string actual = $"按航点经纬度重算：{actualDistance:F1} m（距离差 {delta:F1} m）";
        string suggestion = status == CheckStatus.Pass
            ? $"距离差 {delta:F1} m，在允许误差 ±{tolerance:F1} m 内，判定正确。"
            : $"请调整该航段距离为 {targetDistance:F1} m。";
        results.Add(new CheckItem(status, key, label, $"{targetDistance:F1} m", actual, suggestion)
        {
            Position = label,
            Difference = $"距离差 {delta:F1} m（允许误差 ±{tolerance:F1} m）"
        });
    }

    /// <summary>
    /// Skipped when finishActionMode is blank. Otherwise the expected action is derived from the
    /// mode, the route mode, the target kind and finishNeedsPoint.
    /// </summary>
    private static void CheckFinishAction(List<CheckItem> results, ExpectedValues expected, MissionSnapshot mission)
    {
        string mode = expected.String("finishActionMode", "");
        if (string.IsNullOrWhiteSpace(mode)) return;
        // For this station, a single Warning item asks for manual confirmation and no further
        // finish checks run.
        if (string.Equals(mission.Station, "HanKun", StringComparison.OrdinalIgnoreCase))
        {
            string hankunMode = expected.String("finishRouteMode", "direct") == "return"
                ? "返航（完成后" + FinishActionLabel(mode) + "）"
                : FinishActionLabel(mode);
            results.Add(new CheckItem(CheckStatus.Warning, "mission.finish_action", "完成动作（教练确认）",
                "题目要求：" + hankunMode,
                "汉鲲任务文件未提供可判定的完成动作",
                "请教练在汉鲲地面站确认完成动作是否为“" + hankunMode + "”；本项不自动判错。"));
            return;
        }
        double? actual = mission.Number("finishAction");
        string routeMode = expected.String("finishRouteMode", "direct");
        string finishTarget = expected.String("finishTargetKind", "last");
        // In return route mode, and when landing at H without an extra point, the expected code is
        // Return regardless of the mode; mode then only names what happens after the return.
        bool landsAtHome = !expected.Bool("finishNeedsPoint") && finishTarget == "home" && mode == "land";
        // When returns is true, the expected code is Return whatever the mode is. For example,
        // mode "land" with target "home" and no extra point expects code 1.
        bool returns = routeMode == "return" || landsAtHome;
        // An unknown mode maps to null, so ok is false and the item becomes an Error whenever an
        // actual value exists.
        int? expectedAction = returns ? FinishAction.Return : FinishActionCode(mode);
        // The double? actual is compared with the int code through lifted equality, so a null
        // actual is never equal.
        bool ok = expectedAction.HasValue && actual == expectedAction.Value;
        string expectedText = returns
            ? "返航（完成后" + FinishActionLabel(mode) + "）"
            : FinishActionLabel(mode);
        string suggestion = returns
            ? "请设置为返航动作；返航后的悬停/降落语义按题目要求确认。"
            : $"请设置为{FinishActionLabel(mode)}。";
        results.Add(new CheckItem(!actual.HasValue ? CheckStatus.Incomplete : ok ? CheckStatus.Pass : CheckStatus.Error,
            "mission.finish_action", "完成动作", expectedText,
            !actual.HasValue ? "未采集" : ActionLabel(actual.Value),
            ok ? "完成动作类型符合要求。" : suggestion));

        // A second item is added for the land-at-H case. It passes only when the actual code is
        // Return.
        if (landsAtHome)
        {
            results.Add(new CheckItem(actual.HasValue && actual.Value == FinishAction.Return ? CheckStatus.Pass : CheckStatus.Error,
                "mission.finish_target", "返航位置", "返航至 H 点降落",
                !actual.HasValue ? "未采集" : ActionLabel(actual.Value),
                actual.HasValue && actual.Value == FinishAction.Return ? "返航降落设置正确。"
                    : "到 H 点降落应使用返航动作，不需要额外添加 H 点。"));
        }
        // Landing in place without an extra point requires the Land code.
        if (!expected.Bool("finishNeedsPoint") && finishTarget == "last" && mode == "land")
        {
            results.Add(new CheckItem(actual.HasValue && actual.Value == FinishAction.Land ? CheckStatus.Pass : CheckStatus.Error,
                "mission.finish_target", "原地降落位置", "原地降落",
                !actual.HasValue ? "未采集" : ActionLabel(actual.Value),
                actual.HasValue && actual.Value == FinishAction.Land ? "原地降落设置正确。"
                    : "原地降落应使用原地降落动作。"));
        }
        // The return path is verified only when the mission really uses the Return action on a
        // route that has an avoid point.
        if (expected.Bool("hasAvoidPoint") && routeMode == "return" && actual.HasValue && actual.Value == FinishAction.Return)
        {
            // 返航航点不会作为第 1 个正式航点保存；只校验末尾航点与软件 1 号避让点重合。
            CheckReturnRouteAvailability(results, mission);
        }
        // All following checks apply only when the task appends an extra finish point.
        if (!expected.Bool("finishNeedsPoint")) return;
        var waypoints = mission.Array("waypoints");
        // LastOrDefault returns an Undefined element on an empty list; that leaves distance null
        // and the item Incomplete.
        var lastPoint = waypoints.LastOrDefault();
        JsonElement? target = null;
        string targetLabel = "目标点";
        // target is set only for the "waypoint" and "home" kinds. For any other kind it stays null
        // and the target-point item is reported as Incomplete.
        if (finishTarget == "waypoint")
        {
            if (expected.Number("finishTargetIndex") is { } stationIndex)
            {
                // 题库/HKDL 口径是站点 1..9；地面站航点与前两个场景的软件 1 号避让点
                // 使用同一索引空间。
                double missionIndex = stationIndex + (expected.Bool("hasAvoidPoint") == true ? 1 : 0);
                var exact = waypoints.FirstOrDefault(point => Number(point, "index") == missionIndex);
                if (exact.ValueKind == JsonValueKind.Undefined && missionIndex != stationIndex)
                    exact = waypoints.FirstOrDefault(point => Number(point, "index") == stationIndex);
                // A failed lookup is turned back into null, so the Undefined default element is
                // never measured.
                target = exact.ValueKind == JsonValueKind.Undefined ? null : exact;
                targetLabel = $"{stationIndex:0} 点";
            }
        }
        else if (finishTarget == "home")
        {
            target = mission.Object("home") ?? mission.Object("takeoff");
            targetLabel = "H 点";
        }
        double? distance = lastPoint.ValueKind != JsonValueKind.Undefined && target.HasValue
            ? CoordinateDistance(lastPoint, target.Value) : null;
        // The last waypoint must lie within 0.5 m of the target point.
        bool pointOk = distance.HasValue && distance.Value < 0.5;
        results.Add(new CheckItem(!distance.HasValue ? CheckStatus.Incomplete : pointOk ? CheckStatus.Pass : CheckStatus.Error,
            "mission.finish_target_point", "完成动作目标点", $"最后一点与 {targetLabel} 重合",
            !distance.HasValue ? "未采集" : $"相差 {distance.Value:F2} m",
            pointOk ? "额外航点位置正确。" : $"请在闭合航线后添加一个与 {targetLabel} 重合的额外航点，再设置对应完成动作。"));
        // The finish hover time is read from the last waypoint, and only for hover mode outside
        // return routes.
        if (expected.Number("finishHoldTime") is { } hold && mode == "hover" && routeMode != "return")
        {
            double? actualHold = lastPoint.ValueKind != JsonValueKind.Undefined ? Number(lastPoint, "hoverTime") : null;
            bool holdOk = actualHold.HasValue && actualHold.Value == hold;
            results.Add(new CheckItem(!actualHold.HasValue ? CheckStatus.Incomplete : holdOk ? CheckStatus.Pass : CheckStatus.Error,
                "mission.finish_hold_time", "完成后悬停时间", Format(hold, "s"),
                !actualHold.HasValue ? "未采集" : Format(actualHold.Value, "s"),
                holdOk ? "完成目标点的悬停时间符合要求。" : $"请将完成动作附加点的悬停时间设为 {hold:0.###} 秒。"));
        }
    }

    /// <summary>
    /// With at least two waypoints, the first (the avoid point) and the last must coincide within
    /// 0.5 m. With fewer, alternative return arrays are looked for instead.
    /// </summary>
    private static void CheckReturnRouteAvailability(List<CheckItem> results, MissionSnapshot mission)
    {
        var waypoints = mission.Array("waypoints");
        if (waypoints.Count >= 2)
        {
            var avoid = Coordinate(waypoints[0]);
            // waypoints[^1] is the last element; because Count is at least 2 here, it differs from
            // waypoints[0].
            var last = Coordinate(waypoints[^1]);
            if (!avoid.HasValue || !last.HasValue)
            {
                results.Add(new CheckItem(CheckStatus.Incomplete, "mission.finish_return_route", "避让点返航路径",
                    "返程经过避让点并返回 H 点", "第1避让点或最后航点缺少完整经纬度",
                    "请保存航线后重新读取，确认第1避让点和最后一个航点的经纬度均已采集。"));
                return;
            }
            // Coordinate already confirmed both points, so distance is normally present here.
            double? distance = CoordinateDistance(avoid.Value, last.Value);
            bool revisited = distance.HasValue && distance.Value < 0.5;
            results.Add(new CheckItem(!distance.HasValue ? CheckStatus.Incomplete : revisited ? CheckStatus.Pass : CheckStatus.Error,
                "mission.finish_return_route", "避让点返航路径", "返程经过避让点并返回 H 点",
                !distance.HasValue ? "无法计算最后航点与第1避让点的距离" :
                revisited ? $"最后航点与第1避让点重合（误差 {distance.Value:F2} m），返航目标为 H 点" :
                $"最后航点与第1避让点相差 {distance.Value:F2} m，未回到避让点",
                !distance.HasValue ? "请确认保存任务包含可计算的航点经纬度。"
                    : revisited ? "已按避让点返回后执行返航，路径结构正确。"
                    : "请在任务末尾增加一个与第1避让点重合的航点，再设置返航；不要添加与 H 点重合的显式航点。")
            {
                Position = "最后航点",
                Difference = !distance.HasValue ? "未采集" : $"末点至第1避让点 {distance.Value:F2} m（允许误差 <0.50 m）"
            });
            return;
        }

        // Tries returnWaypoints, then returnPath, then returnRoute, and keeps the first one that
        // is non-empty.
        var returnPoint = mission.Array("returnWaypoints");
        if (returnPoint.Count == 0) returnPoint = mission.Array("returnPath");
        if (returnPoint.Count == 0) returnPoint = mission.Array("returnRoute");
        // Finding such points gives only a Warning, because the main sequence could not confirm
        // that the path revisits the avoid point.
        results.Add(new CheckItem(returnPoint.Count > 0 ? CheckStatus.Warning : CheckStatus.Incomplete,
            "mission.finish_return_route", "避让点返航路径", "返程经过避让点并返回 H 点",
            returnPoint.Count > 0 ? $"已采集 {returnPoint.Count} 个返程航点，但未能从主航点序列确认避让点重合" : "保存任务缺少可验证的返航航点",
            returnPoint.Count > 0 ? "请确认返程航点确实经过第1避让点，再返回 H 点。"
                : "请保存航线后重新读取，确认至少保存了第1避让点和末尾返航前航点。"));
    }

    /// <summary>
    /// Maps a mode name to its numeric action code. Any other name gives null.
    /// </summary>
    private static int? FinishActionCode(string mode) => mode switch
    {
        "hover" => FinishAction.Hover,
        "return" => FinishAction.Return,
        "land" => FinishAction.Land,
        _ => null
    };

    private static string FinishActionLabel(string mode) => mode switch
    {
        "hover" => "悬停",
        "return" => "返航",
        "land" => "降落",
        _ => "完成动作"
    };

    /// <summary>
    /// The double is matched against integer constants, so only the exact values 0, 1 and 2 get
    /// labels. Other values print with up to three decimals.
    /// </summary>
    private static string ActionLabel(double action) => action switch
    {
        FinishAction.Hover => "悬停（0）",
        FinishAction.Return => "返航（1）",
        FinishAction.Land => "原地降落（2）",
        _ => action.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// Uses the first route segment whose isClosure is true, then compares its closureTarget
    /// exactly with the expected point number.
    /// </summary>
    private static void CheckClosure(List<CheckItem> results, ExpectedValues expected, MissionSnapshot mission)
    {
        if (expected.Number("closureTarget") is not { } target) return;
        var closure = mission.Array("routeSegments").FirstOrDefault(item => Bool(item, "isClosure"));
        double? actual = closure.ValueKind == JsonValueKind.Undefined ? null : Number(closure, "closureTarget");
        bool ok = actual.HasValue && actual.Value == target;
        results.Add(new CheckItem(!actual.HasValue ? CheckStatus.Incomplete : ok ? CheckStatus.Pass : CheckStatus.Error,
            "route.closure", "闭合点关系", $"闭合至 {target:0} 点",
            !actual.HasValue ? "未采集" : $"闭合至 {actual.Value:0} 点",
            ok ? "闭合点与目标点重合。" : "请确认闭合点与题目指定起始点使用相同经纬度。"));
    }

    private static CheckItem Error(string key, string label, string expected, string actual, string suggestion) =>
        new(CheckStatus.Error, key, label, expected, actual, suggestion);

    private static CheckItem Incomplete(string key, string label, string expected, string actual, string suggestion) =>
        new(CheckStatus.Incomplete, key, label, expected, actual, suggestion);

    /// <summary>
    /// Up to three decimals with trailing zeros dropped, so 12.50 with "m" becomes "12.5 m".
    /// </summary>
    private static string Format(double value, string unit) => $"{value:0.###} {unit}";

    /// <summary>
    /// Returns null for any element that is not an object, including the Undefined default, so
    /// callers can pass failed lookups straight in.
    /// </summary>
    private static double? Number(JsonElement element, string key) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(key, out var value) ? ExpectedValues.ElementNumber(value) : null;

    private static string Text(JsonElement element, string key, string fallback) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(key, out var value) ? ExpectedValues.ElementText(value, fallback) : fallback;

    /// <summary>
    /// Only a JSON true counts. The strings "true" or 1 give false.
    /// </summary>
    private static bool Bool(JsonElement element, string key) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Returns the element itself, not a copy of its coordinates, when both latitude and longitude
    /// can be read under either naming.
    /// </summary>
    private static JsonElement? Coordinate(JsonElement? element)
    {
        if (!element.HasValue || element.Value.ValueKind != JsonValueKind.Object) return null;
        double? latitude = Number(element.Value, "latitude") ?? Number(element.Value, "lat");
        double? longitude = Number(element.Value, "longitude") ?? Number(element.Value, "lon");
        return latitude.HasValue && longitude.HasValue ? element : null;
    }

    /// <summary>
    /// Computes the initial great-circle bearing from first to second in degrees. The result is
    /// normalised to the range 0–360, so due east gives 90 and due west gives 270 rather than −90.
    /// </summary>
    private static double? CoordinateBearing(JsonElement first, JsonElement second)
    {
        double? firstLatitude = Number(first, "latitude") ?? Number(first, "lat");
        double? firstLongitude = Number(first, "longitude") ?? Number(first, "lon");
        double? secondLatitude = Number(second, "latitude") ?? Number(second, "lat");
        double? secondLongitude = Number(second, "longitude") ?? Number(second, "lon");
        if (!firstLatitude.HasValue || !firstLongitude.HasValue || !secondLatitude.HasValue || !secondLongitude.HasValue) return null;
        double startLatitude = firstLatitude.Value * Math.PI / 180.0;
        double endLatitude = secondLatitude.Value * Math.PI / 180.0;
        double longitudeDelta = (secondLongitude.Value - firstLongitude.Value) * Math.PI / 180.0;
        double y = Math.Sin(longitudeDelta) * Math.Cos(endLatitude);
        double x = Math.Cos(startLatitude) * Math.Sin(endLatitude) - Math.Sin(startLatitude) * Math.Cos(endLatitude) * Math.Cos(longitudeDelta);
        return (Math.Atan2(y, x) * 180.0 / Math.PI + 360.0) % 360.0;
    }

    /// <summary>
    /// Returns null when any of the four coordinates is missing; otherwise it delegates to the
    /// numeric overload.
    /// </summary>
    private static double? CoordinateDistance(JsonElement first, JsonElement second)
    {
        double? lat1 = Number(first, "latitude") ?? Number(first, "lat");
        double? lon1 = Number(first, "longitude") ?? Number(first, "lon");
        double? lat2 = Number(second, "latitude") ?? Number(second, "lat");
        double? lon2 = Number(second, "longitude") ?? Number(second, "lon");
        return lat1.HasValue && lon1.HasValue && lat2.HasValue && lon2.HasValue
            ? CoordinateDistance(lat1.Value, lon1.Value, lat2.Value, lon2.Value) : null;
    }

    /// <summary>
    /// Haversine distance in metres.
    /// </summary>
    private static double CoordinateDistance(double lat1, double lon1, double lat2, double lon2)
    {
        double dLat = (lat2 - lat1) * Math.PI / 180.0;
        double dLon = (lon2 - lon1) * Math.PI / 180.0;
        double a = Math.Pow(Math.Sin(dLat / 2), 2) + Math.Cos(lat1 * Math.PI / 180.0) * Math.Cos(lat2 * Math.PI / 180.0) * Math.Pow(Math.Sin(dLon / 2), 2);
        // 12742000 is twice the mean Earth radius of 6371 km. Clamping 1 − a to zero keeps Sqrt
        // from getting a negative number through rounding when a slightly exceeds 1.
        return 12742000.0 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(Math.Max(0, 1 - a)));
    }

    /// <summary>
    /// Six decimal places of a degree is about 0.1 m, which is finer than the 0.5 m pass threshold.
    /// </summary>
    private static string FormatCoordinate(double latitude, double longitude) => $"{latitude:0.######}, {longitude:0.######}";

    /// <summary>
    /// These codes are the values stored in the mission's finishAction field and shown in brackets
    /// by ActionLabel.
    /// </summary>
    private static class FinishAction
    {
        public const int Hover = 0;
        public const int Return = 1;
        public const int Land = 2;
    }
}

/*
 * Compares a saved flight mission snapshot with expected answer values and turns each comparison
 * into a pass, warning, error or incomplete check item, plus a one-line summary from Headline.
 * Check runs every check in a fixed order and each one appends to a single shared results list.
 * Each check returns early when its expected field is absent, so only configured fields produce
 * items. Mission data that cannot be read becomes Incomplete rather than Error. Position checks
 * recompute distances and bearings from latitude/longitude, which may be stored under long or
 * short property names. The HanKun station changes the expected waypoint count and turns the
 * finish-action check into a manual-confirmation warning.
 */
using System.Globalization;
using System.Text.Json;

namespace Veltadex.SelfCheck;

public static class CheckEngine
{
    /// <summary>
    /// Item order in the output follows the call order below, and an expectation with no recognised
    /// fields yields an empty list. Every item goes through SelfCheckMetadata.Enrich before it is
    /// returned.
    /// </summary>
    public static IReadOnlyList<CheckItem> Check(ExpectedValues expected, MissionSnapshot mission)
    {
        var results = new List<CheckItem>();
        // Altitude and loops are compared exactly, because exact defaults to true and the zero
        // tolerance is then never consulted. The two speeds pass within 0.1: a target of 5 m/s
        // accepts 5.08 but not 5.2.
        CompareNumber(results, expected, mission, "altitude", "mission.route_altitude", "航线高度", "m", 0, "请将航线高度修改为标准值。");
        CompareNumber(results, expected, mission, "speed", "mission.horizontal_speed", "水平速度", "m/s", 0.1, "请检查水平速度设置。", exact: false);
        CompareNumber(results, expected, mission, "verticalSpeed", "mission.vertical_speed", "垂直速度", "m/s", 0.1, "请检查垂直速度设置。", exact: false);
        CompareNumber(results, expected, mission, "loops", "mission.loops", "循环圈数", "圈", 0, "请检查循环设置。");
        CheckPairedDefaults(results, mission);
        // stationPointCount wins over pointCount when both are present. The HanKun station expects
        // one extra point, so an expected 6 is compared exactly against a saved count of 7.
        var pointCount = expected.Number("stationPointCount") ?? expected.Number("pointCount");
        if (pointCount is not null)
        {
            if (string.Equals(mission.Station, "HanKun", StringComparison.OrdinalIgnoreCase)) pointCount += 1;
            CompareNumbers(results, "route.waypoint_count", "航点数量", pointCount.Value, mission.Number("pointCount"), "个", 0, "请检查避让点、闭合点及完成动作附加点。", true);
        }
        CheckHold(results, expected, mission);
        CheckAvoidPoint(results, expected, mission);
        CheckCoordinates(results, expected, mission);
        CheckHomeToAvoidSegment(results, expected, mission);
        CheckRouteSegments(results, expected, mission);
        CheckFinishAction(results, expected, mission);
        CheckClosure(results, expected, mission);
        return results.Select(SelfCheckMetadata.Enrich).ToList();
    }

    /// <summary>
    /// Each pair compares two values that are both in the mission, not against the answer. The
    /// descent speed is checked against the verticalSpeed key, which is labelled as the climb
    /// speed.
    /// </summary>
    private static void CheckPairedDefaults(List<CheckItem> results, MissionSnapshot mission)
    {
        CheckPair(results, mission, "returnAltitude", "altitude",
            "mission.return_altitude_consistency", "返航高度", "航线高度", "m");
        CheckPair(results, mission, "returnSpeed", "speed",
            "mission.return_speed_consistency", "返航速度", "水平速度", "m/s");
        CheckPair(results, mission, "descentSpeed", "verticalSpeed",
            "mission.descent_speed_consistency", "下降速度", "爬升速度", "m/s");
    }

    private static void CheckPair(List<CheckItem> results, MissionSnapshot mission,
        string firstKey, string secondKey, string key, string firstLabel,
        string secondLabel, string unit)
    {
        // If either value is missing, the pair is skipped entirely and no Incomplete item is
        // added.
        if (mission.Number(firstKey) is not { } first
            || mission.Number(secondKey) is not { } second) return;
        // A difference under 0.0001 absorbs floating rounding, so 3.0 and 3.00005 pass while 3.0
        // and 3.001 fail. The expected column shows the second value.
        var passed = Math.Abs(first - second) < 0.0001;
        results.Add(new CheckItem(passed ? CheckStatus.Pass : CheckStatus.Error,
            key, firstLabel + "/" + secondLabel, "两者一致：" + Format(second, unit),
            $"{firstLabel} {Format(first, unit)}；{secondLabel} {Format(second, unit)}",
            passed ? "默认参数一致。" : $"请将{firstLabel}与{secondLabel}设置为相同数值。"));
    }

    /// <summary>
    /// Any error takes priority, then missing data, then warnings; the success text appears only
    /// when none of these occur and counts every item. For example, 2 errors and 1 incomplete item
    /// give the combined message, while 0 errors, 1 incomplete item and 3 warnings report only the
    /// incomplete count.
    /// </summary>
    public static string Headline(IEnumerable<CheckItem> results)
    {
        var list = results.ToList();
        if (list.Count == 0) return "没有可检查的标准字段";
        var incomplete = list.Count(item => item.Status == CheckStatus.Incomplete);
        var errors = list.Count(item => item.Status == CheckStatus.Error);
        var warnings = list.Count(item => item.Status == CheckStatus.Warning);
        if (errors > 0) return incomplete > 0 ? $"发现 {errors} 项需要修改；{incomplete} 项未采集" : $"发现 {errors} 项需要修改";
        if (incomplete > 0) return $"数据未采集完整（{incomplete} 项）";
        if (warnings > 0) return $"已完成检查，{warnings} 项需要确认";
        return $"任务设置符合要求（{list.Count} 项通过）";
    }

    /// <summary>
    /// The mission value is read with the same key as the expected value, such as "altitude" on
    /// both sides. checkKey only names the result item.
    /// </summary>
    private static void CompareNumber(
        List<CheckItem> results,
        ExpectedValues expected,
        MissionSnapshot mission,
        string expectedKey,
        string checkKey,
        string label,
        string unit,
        double tolerance,
        string suggestion,
        bool exact = true)
    {
        if (!expected.Has(expectedKey)) return;
        CompareNumbers(results, checkKey, label, expected.Number(expectedKey), mission.Number(expectedKey), unit, tolerance, suggestion, exact);
    }

    /// <summary>
    /// A null target adds nothing and a null actual adds an Incomplete item. Exact mode passes only
    /// on a zero difference. Otherwise the difference may reach the tolerance, inclusive.
    /// </summary>
    private static void CompareNumbers(List<CheckItem> results, string key, string label, double? target, double? actual, string unit, double tolerance, string suggestion, bool exact)
    {
        if (target is null) return;
        if (actual is null)
        {
            results.Add(Incomplete(key, label, Format(target.Value, unit), "未采集", "请确认已保存航线后重新读取。"));
            return;
        }

        var delta = Math.Abs(actual.Value - target.Value);
        var status = delta == 0 || (!exact && delta <= tolerance) ? CheckStatus.Pass : CheckStatus.Error;
        results.Add(new CheckItem(status, key, label, Format(target.Value, unit), Format(actual.Value, unit),
            status == CheckStatus.Pass ? "与标准答案一致。" : suggestion));
    }

    private static void CheckHold(List<CheckItem> results, ExpectedValues expected, MissionSnapshot mission)
    {
        if (expected.Number("hold1") is not { } target) return;
        var points = mission.Array("waypoints");
        // An empty waypoint array adds one Incomplete item and also skips the special-point check
        // below.
        if (points.Count == 0)
        {
            results.Add(Incomplete("mission.hold_time.normal", "停留时间", Format(target, "s"), "未采集", "请保存当前航线后重新读取。"));
            return;
        }

        var needsPoint = expected.Bool("finishNeedsPoint");
        var specialIndex = expected.Number("holdPoint");
        // Normal points leave out the final waypoint when the finish action needs an extra point,
        // and any waypoint whose "index" equals holdPoint. Example: five waypoints with
        // finishNeedsPoint true and holdPoint 3 leave the first four minus index 3, so three
        // points are checked.
        var normalPoints = points.Where((point, index) => !(needsPoint && index == points.Count - 1)
            && (specialIndex is null || Number(point, "index") != specialIndex.Value)).ToList();
        var holds = normalPoints.Select(point => Number(point, "hoverTime")).ToList();
        // Every normal point must equal the target exactly. A single missing hoverTime makes the
        // whole item Incomplete rather than Error.
        var allNormalMatch = holds.Count > 0 && holds.All(value => value is not null && value.Value == target);
        // When the hold times differ, each point is labelled by its "index" or, if it has none, by
        // its 1-based position among the normal points rather than among all waypoints.
        results.Add(new CheckItem(
            holds.Count == 0 || holds.Any(value => value is null) ? CheckStatus.Incomplete : allNormalMatch ? CheckStatus.Pass : CheckStatus.Error,
            "mission.hold_time.normal", "停留时间", Format(target, "s"),
            holds.Count == 0
                ? "未采集完整停留时间"
                : holds.Any(value => value is null)
                    ? "未采集完整停留时间"
                    : holds.All(value => value!.Value == holds[0]!.Value)
                        ? $"{normalPoints.Count} 个航点均为 {Format(holds[0]!.Value, "s")}"
                        : string.Join("，", normalPoints.Select((point, index) => $"{Number(point, "index") ?? index + 1}点 {Format(holds[index]!.Value, "s")}")),
            allNormalMatch ? "所有正常航线航点均符合要求。" : "请将所有正常航线航点的停留时间设为标准值；完成动作附加点不参与此项检查。"));

        // The special point is checked only when both holdPoint and hold2 are given, and it is
        // looked up by its "index" property. FirstOrDefault yields an Undefined element when
        // nothing matches, and that case is reported as not collected.
        if (specialIndex is null || expected.Number("hold2") is not { } specialTarget) return;
        var special = points.FirstOrDefault(point => Number(point, "index") == specialIndex.Value);
        var actual = special.ValueKind == JsonValueKind.Undefined ? null : Number(special, "hoverTime");
        var specialMatches = actual is not null && actual.Value == specialTarget;
        results.Add(new CheckItem(actual is null ? CheckStatus.Incomplete : specialMatches ? CheckStatus.Pass : CheckStatus.Error,
            "mission.hold_time.special", $"{specialIndex.Value:0} 点停留时间", Format(specialTarget, "s"),
            actual is null ? "未采集" : Format(actual.Value, "s"),
            specialMatches ? "该航点停留时间符合要求。" : $"请将 {specialIndex.Value:0} 点停留时间设为标准值。"));
    }

    /// <summary>
    /// The avoid point is the first waypoint by position. Its altitude and the takeoff altitude
    /// must each equal avoidAltitude exactly, giving two items, and a missing waypoint or takeoff
    /// object makes the matching item Incomplete.
    /// </summary>
    private static void CheckAvoidPoint(List<CheckItem> results, ExpectedValues expected, MissionSnapshot mission)
    {
        if (!expected.Bool("hasAvoidPoint") || expected.Number("avoidAltitude") is not { } avoidAltitude) return;
        var waypoints = mission.Array("waypoints");
        var avoid = waypoints.Count <= 0 ? null : Number(waypoints[0], "altitude");
        CompareNumbers(results, "route.avoid_point.altitude", "避让点高度", avoidAltitude, avoid, "m", 0, "避让点是软件 1 号点，请将其高度设为题目给定值。", true);
        var takeoff = mission.Object("takeoff") is { } launch ? Number(launch, "altitude") : null;
        CompareNumbers(results, "route.home.altitude", "H 点高度", avoidAltitude, takeoff, "m", 0, "有避让点时，H 点高度必须与避让点高度一致。", true);
    }

    /// <summary>
    /// Each entry names a point as "H", "avoid" or a card number. Entries without a latitude or
    /// longitude are skipped, and any other name leaves actual null and gives an Incomplete item. A
    /// point passes when its haversine distance from the answer is at most 0.5 m.
    /// </summary>
    private static void CheckCoordinates(List<CheckItem> results, ExpectedValues expected, MissionSnapshot mission)
    {
        var checks = expected.Array("coordinateChecks");
        if (checks.Count == 0) return;
        var points = mission.Array("waypoints");
        foreach (var (standard, _) in checks.Select((value, index) => (value, index)))
        {
            var pointName = Text(standard, "point", "");
            var latitude = Number(standard, "latitude");
            var longitude = Number(standard, "longitude");
            if (latitude is null || longitude is null) continue;
            JsonElement? actual = null;
            if (string.Equals(pointName, "H", StringComparison.OrdinalIgnoreCase))
            {
                var home = mission.Object("home");
                var takeoff = mission.Object("takeoff");
                // For H, home is preferred only when it has both coordinates under either name.
                // Otherwise takeoff is used, falling back to home when there is no takeoff object.
                actual = home is { } homeValue && (Number(homeValue, "latitude") ?? Number(homeValue, "lat")) is not null && (Number(homeValue, "longitude") ?? Number(homeValue, "lon")) is not null
                    ? home
                    : takeoff ?? home;
            }
            else if (string.Equals(pointName, "avoid", StringComparison.OrdinalIgnoreCase)) actual = points.Count <= 0 ? null : points[0];
            else if (int.TryParse(pointName, NumberStyles.Integer, CultureInfo.InvariantCulture, out var cardNumber))
            {
                // Card numbers shift by one when an avoid point takes the first slot, so card 2
                // becomes station index 3. If no waypoint has "index" 3, the third waypoint by
                // position (points[2]) is used instead.
                var stationIndex = cardNumber + (expected.Bool("hasAvoidPoint") ? 1 : 0);
                actual = points.FirstOrDefault(item => Number(item, "index") == stationIndex);
                // FirstOrDefault returns a default element rather than null, so both null and
                // Undefined must be tested here and below.
                if ((actual is null || actual.Value.ValueKind == JsonValueKind.Undefined) && stationIndex > 0 && stationIndex <= points.Count) actual = points[stationIndex - 1];
            }

            var target = FormatCoordinate(latitude.Value, longitude.Value);
            if (actual is null || actual.Value.ValueKind == JsonValueKind.Undefined) { results.Add(Incomplete("route.coordinate", $"{pointName}点经纬度", target, "未采集", "请保存任务后重新读取，确认该点包含经纬度数据。")); continue; }
            var currentLatitude = Number(actual.Value, "latitude") ?? Number(actual.Value, "lat");
            var currentLongitude = Number(actual.Value, "longitude") ?? Number(actual.Value, "lon");
            if (currentLatitude is null || currentLongitude is null)
            {
                results.Add(Incomplete("route.coordinate", $"{pointName}点经纬度", target, "未采集", "请确认地面站任务中的该航点已保存经纬度。"));
                continue;
            }

            // 0.5 m is about 0.0000045° of latitude, since 0.00001° is about 1.11 m on the 6371 km
            // sphere used below.
            var deltaMeters = CoordinateDistance(latitude.Value, longitude.Value, currentLatitude.Value, currentLongitude.Value);
            var accepted = deltaMeters <= 0.5;
            results.Add(new CheckItem(accepted ? CheckStatus.Pass : CheckStatus.Error,
                "route.coordinate", $"{pointName}点经纬度", target,
                $"{FormatCoordinate(currentLatitude.Value, currentLongitude.Value)}（误差 {deltaMeters:F2} m）",
                accepted ? "经纬度与题目标准一致。" : "请按题目条件修改该点经纬度。"));
        }
    }

    /// <summary>
    /// Expected and saved segments are paired by position, not by their from/to names. Extra saved
    /// segments are ignored, and a missing one gives two Incomplete items. Entries without both
    /// heading and distance are skipped.
    /// </summary>
    private static void CheckRouteSegments(List<CheckItem> results, ExpectedValues expected, MissionSnapshot mission)
    {
        var targets = expected.Array("routeSegments");
        if (targets.Count == 0) return;
        var actualSegments = mission.Array("routeSegments");
        foreach (var (target, index) in targets.Select((value, index) => (value, index)))
        {
            // Default endpoint names follow position: the first entry (index 0) is "1"-"2" and the
            // second is "2"-"3".
            var from = Text(target, "from", (index + 1).ToString(CultureInfo.InvariantCulture));
            var to = Text(target, "to", (index + 2).ToString(CultureInfo.InvariantCulture));
            if (Number(target, "heading") is not { } heading || Number(target, "distance") is not { } distance) continue;
            var fromLabel = Text(target, "fromLabel", from);
            var toLabel = Text(target, "toLabel", to);
            // If either label property exists, the arrow style with labels is used. Otherwise the
            // hyphen style with the from/to names is used.
            var segmentLabel = target.TryGetProperty("fromLabel", out _) || target.TryGetProperty("toLabel", out _)
                ? fromLabel + "→" + toLabel + " 航段"
                : from + "-" + to + " 航段";
            var headingLabel = segmentLabel + " · 航向";
            var distanceLabel = segmentLabel + " · 距离";
            if (index >= actualSegments.Count)
            {
                AddIncompleteSegment(results, "route.segment.heading", headingLabel, $"{heading:F1}°", "航向");
                AddIncompleteSegment(results, "route.segment.distance", distanceLabel, $"{distance:F1} m", "距离");
                continue;
            }
            var actual = actualSegments[index];
            var actualHeading = Number(actual, "heading");
            var actualDistance = Number(actual, "distance");
            if (actualHeading is null) AddIncompleteSegment(results, "route.segment.heading", headingLabel, $"{heading:F1}°", "航向");
            else AddHeadingResult(results, "route.segment.heading", headingLabel, heading, actualHeading.Value);
            if (actualDistance is null) AddIncompleteSegment(results, "route.segment.distance", distanceLabel, $"{distance:F1} m", "距离");
            else AddDistanceResult(results, "route.segment.distance", distanceLabel, distance, actualDistance.Value);
        }
    }

    /// <summary>
    /// Unlike CheckRouteSegments, heading and distance are computed here from the coordinates of
    /// the home (or takeoff) point and the avoid point. They are then graded with the same segment
    /// tolerances.
    /// </summary>
    private static void CheckHomeToAvoidSegment(List<CheckItem> results, ExpectedValues expected, MissionSnapshot mission)
    {
        if (expected.Object("homeToAvoidSegment") is not { } segment
            || Number(segment, "heading") is not { } heading
            || Number(segment, "distance") is not { } distance) return;

        var fromLabel = Text(segment, "fromLabel", "H");
        var toLabel = Text(segment, "toLabel", "避让点");
        var segmentLabel = fromLabel + "→" + toLabel + " 航段";
        var headingLabel = segmentLabel + " · 航向";
        var distanceLabel = segmentLabel + " · 距离";
        var home = Coordinate(mission.Object("home")) ?? Coordinate(mission.Object("takeoff"));
        // The avoid point is the waypoint whose "index" is 1. If none has that index, the first
        // waypoint by position is used.
        var avoidPoint = mission.Array("waypoints").FirstOrDefault(point => Number(point, "index") == 1);
        if (avoidPoint.ValueKind == JsonValueKind.Undefined && mission.Array("waypoints").Count > 0) avoidPoint = mission.Array("waypoints")[0];
        var avoid = Coordinate(avoidPoint);

        if (home is null || avoid is null)
        {
            // Incomplete items show the expected heading rounded to whole degrees, while graded
            // items show one decimal.
            AddIncompleteSegment(results, "route.home_to_avoid.heading", headingLabel, $"{Math.Round(heading)}°", "航向", "请确认任务已保存，并且 H 点和软件 1 号避让点都包含经纬度。");
            AddIncompleteSegment(results, "route.home_to_avoid.distance", distanceLabel, $"{distance:F1} m", "距离", "请确认任务已保存，并且 H 点和软件 1 号避让点都包含经纬度。");
            return;
        }

        var actualHeading = CoordinateBearing(home.Value, avoid.Value);
        var actualDistance = CoordinateDistance(home.Value, avoid.Value);
        if (actualHeading is null) AddIncompleteSegment(results, "route.home_to_avoid.heading", headingLabel, $"{Math.Round(heading)}°", "航向", "请确认任务已保存且航段完整。");
        else AddHeadingResult(results, "route.home_to_avoid.heading", headingLabel, heading, actualHeading.Value);
        if (actualDistance is null) AddIncompleteSegment(results, "route.home_to_avoid.distance", distanceLabel, $"{distance:F1} m", "距离", "请确认任务已保存且航段完整。");
        else AddDistanceResult(results, "route.home_to_avoid.distance", distanceLabel, distance, actualDistance.Value);
    }

    /// <summary>
    /// Position repeats the label and Difference names the missing field, so these items have the
    /// same shape as graded segment items.
    /// </summary>
    private static void AddIncompleteSegment(List<CheckItem> results, string key, string label, string expected, string field, string suggestion = "请确认任务已保存且航段完整。")
        => results.Add(new CheckItem(CheckStatus.Incomplete, key, label, expected, "未采集", suggestion) { Position = label, Difference = field + "未采集" });

    /// <summary>
    /// The difference is folded onto the circle so it never exceeds 180°. Target 359 and actual 2
    /// give 357, folded to 3, which is a Warning. Up to 2° passes, above 2° up to 5° warns, and
    /// beyond 5° is an error.
    /// </summary>
    private static void AddHeadingResult(List<CheckItem> results, string key, string label, double targetHeading, double actualHeading)
    {
        var delta = Math.Abs(targetHeading - actualHeading) % 360;
        if (delta > 180) delta = 360 - delta;
        var status = delta <= 2 ? CheckStatus.Pass : delta <= 5 ? CheckStatus.Warning : CheckStatus.Error;
        var actual = $"按航点经纬度重算：{actualHeading:F1}°（航向差 {delta:F1}°）";
        var suggestion = status switch
        {
            CheckStatus.Pass => delta < 0.05 ? "按航点经纬度重算后与标准航向一致，判定正确。" : $"航向差 {delta:F1}°，在允许误差 ±2° 内，判定正确。",
            CheckStatus.Warning => $"航向差 {delta:F1}°，接近允许边界，请人工确认航向和点位。",
            _ => $"请调整该航段航向为 {targetHeading:F1}°。"
        };
        results.Add(new CheckItem(status, key, label, $"{targetHeading:F1}°", actual, suggestion) { Position = label, Difference = $"航向差 {delta:F1}°" });
    }

    /// <summary>
    /// The tolerance is 8 m or 8 % of the target, whichever is larger. A 50 m leg allows 8 m and a
    /// 200 m leg allows 16 m, so 212 m against 200 m passes. There is no warning band.
    /// </summary>
    private static void AddDistanceResult(List<CheckItem> results, string key, string label, double targetDistance, double actualDistance)
    {
        var delta = Math.Abs(targetDistance - actualDistance);
        var tolerance = Math.Max(8, targetDistance * 0.08);
        var status = delta <= tolerance ? CheckStatus.Pass : CheckStatus.Error;
        var actual = $"按航点经纬度重算：{actualDistance:F1} m（距离差 {delta:F1} m）";
        var suggestion = status == CheckStatus.Pass ? $"距离差 {delta:F1} m，在允许误差 ±{tolerance:F1} m 内，判定正确。" : $"请调整该航段距离为 {targetDistance:F1} m。";
        results.Add(new CheckItem(status, key, label, $"{targetDistance:F1} m", actual, suggestion) { Position = label, Difference = $"距离差 {delta:F1} m（允许误差 ±{tolerance:F1} m）" });
    }

    /// <summary>
    /// Nothing is checked without a finishActionMode. For the HanKun station the saved action is
    /// not read at all and only a Warning asking for manual confirmation is added. Otherwise the
    /// saved numeric action is compared with the expected code, and follow-up items cover the
    /// finish target, the avoid-point return path, the extra finish point and its hover time.
    /// </summary>
    private static void CheckFinishAction(List<CheckItem> results, ExpectedValues expected, MissionSnapshot mission)
    {
        var mode = expected.String("finishActionMode", "");
        if (string.IsNullOrWhiteSpace(mode)) return;
        if (string.Equals(mission.Station, "HanKun", StringComparison.OrdinalIgnoreCase))
        {
            var actionLabel = expected.String("finishRouteMode", "direct") == "return" ? "返航（完成后" + FinishActionLabel(mode) + "）" : FinishActionLabel(mode);
            results.Add(new CheckItem(CheckStatus.Warning, "mission.finish_action", "完成动作（教练确认）",
                "题目要求：" + actionLabel, "汉鲲任务文件未提供可判定的完成动作", "请教练在汉鲲地面站确认完成动作是否为“" + actionLabel + "”；本项不自动判错。"));
            return;
        }
        // A null saved action makes the main item and every follow-up action item Incomplete.
        var action = mission.Number("finishAction");
        var target = FinishActionCode(mode);
        var routeMode = expected.String("finishRouteMode", "direct");
        var finishTarget = expected.String("finishTargetKind", "last");
        var finishNeedsPoint = expected.Bool("finishNeedsPoint");
        // In return mode, and when landing at H without an extra point, the saved action must be
        // Return whatever the after-return mode is; otherwise the mode maps to its own code, and an
        // unknown mode never matches.
        var landsAtHome = !finishNeedsPoint && finishTarget == "home" && mode == "land";
        var returns = routeMode == "return" || landsAtHome;
        var expectedAction = returns ? FinishAction.Return : target;
        // action is a double and expectedAction an int; the lifted comparison converts between
        // them, so a saved 1.0 matches Return.
        var matches = expectedAction is not null && action == expectedAction;
        var expectedLabel = returns ? "返航（完成后" + FinishActionLabel(mode) + "）" : FinishActionLabel(mode);
        var suggestion = returns
            ? "请设置为返航动作；返航后的悬停/降落语义按题目要求确认。"
            : "请设置为" + FinishActionLabel(mode) + "。";
        results.Add(new CheckItem(action is null ? CheckStatus.Incomplete : matches ? CheckStatus.Pass : CheckStatus.Error,
            "mission.finish_action", "完成动作", expectedLabel,
            action is null ? "未采集" : ActionLabel(action.Value),
            matches ? "完成动作类型符合要求。" : suggestion));

        // These secondary items repeat the action test under a target-specific key: landing at H
        // must use Return, and landing in place must use Land.
        if (landsAtHome)
            results.Add(new CheckItem(action is null ? CheckStatus.Incomplete : action == FinishAction.Return ? CheckStatus.Pass : CheckStatus.Error,
                "mission.finish_target", "返航位置", "返航至 H 点降落", action is null ? "未采集" : ActionLabel(action.Value),
                action is not null && action == FinishAction.Return ? "返航降落设置正确。" : "到 H 点降落应使用返航动作，不需要额外添加 H 点。"));

        if (!finishNeedsPoint && finishTarget == "last" && mode == "land")
            results.Add(new CheckItem(action is null ? CheckStatus.Incomplete : action == FinishAction.Land ? CheckStatus.Pass : CheckStatus.Error,
                "mission.finish_target", "原地降落位置", "原地降落", action is null ? "未采集" : ActionLabel(action.Value),
                action is not null && action == FinishAction.Land ? "原地降落设置正确。" : "原地降落应使用原地降落动作。"));

        // The return-path check runs only when the saved action already is Return, so a wrong
        // action is reported once above and not again here.
        if (expected.Bool("hasAvoidPoint") && routeMode == "return" && action == FinishAction.Return)
            CheckReturnRouteAvailability(results, mission);

        // The extra finish point is the last waypoint, and it must lie strictly under 0.5 m from
        // the target. The target is either a waypoint by card number (shifted by one for an avoid
        // point, with a fallback to the unshifted index) or H. Any other target kind leaves
        // targetPoint null, making the item Incomplete.
        if (!finishNeedsPoint) return;
        var waypoints = mission.Array("waypoints");
        var last = waypoints.LastOrDefault();
        JsonElement? targetPoint = null;
        var targetLabel = "目标点";
        if (finishTarget == "waypoint" && expected.Number("finishTargetIndex") is { } index)
        {
            var stationIndex = index + (expected.Bool("hasAvoidPoint") ? 1 : 0);
            var indexed = waypoints.FirstOrDefault(point => Number(point, "index") == stationIndex);
            if (indexed.ValueKind == JsonValueKind.Undefined && stationIndex != index)
            {
                indexed = waypoints.FirstOrDefault(point => Number(point, "index") == index);
            }
            if (indexed.ValueKind != JsonValueKind.Undefined) targetPoint = indexed;
            targetLabel = $"{index:0} 点";
        }
        else if (finishTarget == "home")
        {
            // Home is taken whenever the object exists, even without coordinates. In that case the
            // distance is null and the item is Incomplete, with no fallback to takeoff.
            targetPoint = mission.Object("home") is { } home ? home : mission.Object("takeoff");
            targetLabel = "H 点";
        }
        var deltaMeters = last.ValueKind != JsonValueKind.Undefined && targetPoint is not null ? CoordinateDistance(last, targetPoint.Value) : null;
        var samePosition = deltaMeters is < 0.5;
        results.Add(new CheckItem(deltaMeters is null ? CheckStatus.Incomplete : samePosition ? CheckStatus.Pass : CheckStatus.Error,
            "mission.finish_target_point", "完成动作目标点", "最后一点与 " + targetLabel + " 重合",
            deltaMeters is null ? "未采集" : $"相差 {deltaMeters.Value:F2} m",
            samePosition ? "额外航点位置正确。" : "请在闭合航线后添加一个与 " + targetLabel + " 重合的额外航点，再设置对应完成动作。"));

        // Hover time at the extra point is checked only in hover mode outside return routes, with
        // an exact comparison against finishHoldTime.
        if (expected.Number("finishHoldTime") is { } holdTarget && mode == "hover" && routeMode != "return")
        {
            var holdTime = last.ValueKind != JsonValueKind.Undefined ? Number(last, "hoverTime") : null;
            results.Add(new CheckItem(holdTime is null ? CheckStatus.Incomplete : holdTime.Value == holdTarget ? CheckStatus.Pass : CheckStatus.Error,
                "mission.finish_hold_time", "完成后悬停时间", Format(holdTarget, "s"), holdTime is null ? "未采集" : Format(holdTime.Value, "s"),
                holdTime is not null && holdTime.Value == holdTarget ? "完成目标点的悬停时间符合要求。" : $"请将完成动作附加点的悬停时间设为 {holdTarget:0.###} 秒。"));
        }
    }

    /// <summary>
    /// With two or more waypoints, the last must lie under 0.5 m from the first, meaning the route
    /// returns to the avoid point before Return. With fewer waypoints, return arrays are looked up
    /// under three names in order. Finding one only earns a Warning, because the coincidence cannot
    /// be verified.
    /// </summary>
    private static void CheckReturnRouteAvailability(List<CheckItem> results, MissionSnapshot mission)
    {
        var waypoints = mission.Array("waypoints");
        if (waypoints.Count >= 2)
        {
            var avoid = Coordinate(waypoints[0]);
            var last = Coordinate(waypoints[waypoints.Count - 1]);
            if (avoid is null || last is null)
            {
                results.Add(new CheckItem(CheckStatus.Incomplete, "mission.finish_return_route", "避让点返航路径",
                    "返程经过避让点并返回 H 点", "第1避让点或最后航点缺少完整经纬度",
                    "请保存航线后重新读取，确认第1避让点和最后一个航点的经纬度均已采集。"));
                return;
            }
            var distance = CoordinateDistance(avoid.Value, last.Value);
            var passed = distance is < 0.5;
            results.Add(new CheckItem(distance is null ? CheckStatus.Incomplete : passed ? CheckStatus.Pass : CheckStatus.Error,
                "mission.finish_return_route", "避让点返航路径", "返程经过避让点并返回 H 点",
                distance is null ? "无法计算最后航点与第1避让点的距离" : passed ? $"最后航点与第1避让点重合（误差 {distance.Value:F2} m），返航目标为 H 点" : $"最后航点与第1避让点相差 {distance.Value:F2} m，未回到避让点",
                distance is null ? "请确认保存任务包含可计算的航点经纬度。" : passed ? "已按避让点返回后执行返航，路径结构正确。" : "请在任务末尾增加一个与第1避让点重合的航点，再设置返航；不要添加与 H 点重合的显式航点。")
            {
                Position = "最后航点",
                Difference = distance is null ? "未采集" : $"末点至第1避让点 {distance.Value:F2} m（允许误差 <0.50 m）"
            });
            return;
        }
        var returnPoints = mission.Array("returnWaypoints");
        if (returnPoints.Count == 0) returnPoints = mission.Array("returnPath");
        if (returnPoints.Count == 0) returnPoints = mission.Array("returnRoute");
        results.Add(new CheckItem(returnPoints.Count > 0 ? CheckStatus.Warning : CheckStatus.Incomplete,
            "mission.finish_return_route", "避让点返航路径", "返程经过避让点并返回 H 点",
            returnPoints.Count > 0 ? $"已采集 {returnPoints.Count} 个返程航点，但未能从主航点序列确认避让点重合" : "保存任务缺少可验证的返航航点",
            returnPoints.Count > 0 ? "请确认返程航点确实经过第1避让点，再返回 H 点。" : "请保存航线后重新读取，确认至少保存了第1避让点和末尾返航前航点。"));
    }

    /// <summary>
    /// Unknown modes map to null, so outside the return cases CheckFinishAction can never match
    /// them.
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
    /// The int constants match a double action exactly. Any other value is printed with up to three
    /// decimals in the invariant culture, so 3 prints as "3".
    /// </summary>
    private static string ActionLabel(double action) => action switch
    {
        FinishAction.Hover => "悬停（0）",
        FinishAction.Return => "返航（1）",
        FinishAction.Land => "原地降落（2）",
        _ => action.ToString("0.###", CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// The first saved segment flagged isClosure is used, and its closureTarget must equal the
    /// expected point number exactly. If no segment is flagged, or the flagged one has no target,
    /// the item is Incomplete.
    /// </summary>
    private static void CheckClosure(List<CheckItem> results, ExpectedValues expected, MissionSnapshot mission)
    {
        if (expected.Number("closureTarget") is not { } target) return;
        var segment = mission.Array("routeSegments").FirstOrDefault(item => Bool(item, "isClosure"));
        var actual = segment.ValueKind == JsonValueKind.Undefined ? null : Number(segment, "closureTarget");
        var matches = actual is not null && actual.Value == target;
        results.Add(new CheckItem(actual is null ? CheckStatus.Incomplete : matches ? CheckStatus.Pass : CheckStatus.Error,
            "route.closure", "闭合点关系", $"闭合至 {target:0} 点",
            actual is null ? "未采集" : $"闭合至 {actual.Value:0} 点",
            matches ? "闭合点与目标点重合。" : "请确认闭合点与题目指定起始点使用相同经纬度。"));
    }

    private static CheckItem Error(string key, string label, string expected, string actual, string suggestion)
        => new(CheckStatus.Error, key, label, expected, actual, suggestion);

    private static CheckItem Incomplete(string key, string label, string expected, string actual, string suggestion)
        => new(CheckStatus.Incomplete, key, label, expected, actual, suggestion);

    /// <summary>
    /// Up to three decimals are shown in the current culture, so 5.1 with "m" gives "5.1 m" and 2.0
    /// gives "2 m".
    /// </summary>
    private static string Format(double value, string unit) => $"{value:0.###} {unit}";
    /// <summary>
    /// Non-object elements, including the Undefined default from FirstOrDefault, yield null, so
    /// callers can pass lookup misses straight in.
    /// </summary>
    private static double? Number(JsonElement element, string key) => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(key, out var value) ? ExpectedValues.ElementNumber(value) : null;
    private static string Text(JsonElement element, string key, string fallback) => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(key, out var value) ? ExpectedValues.ElementText(value, fallback) : fallback;
    /// <summary>
    /// Only the JSON literal true counts; a string "true" or the number 1 reads as false.
    /// </summary>
    private static bool Bool(JsonElement element, string key) => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Returns the element itself when it is an object with both latitude and longitude under
    /// either name, otherwise null. Callers then read the coordinates again from the returned
    /// element.
    /// </summary>
    private static JsonElement? Coordinate(JsonElement? element)
    {
        if (element is not { ValueKind: JsonValueKind.Object } value) return null;
        var latitude = Number(value, "latitude") ?? Number(value, "lat");
        var longitude = Number(value, "longitude") ?? Number(value, "lon");
        return latitude is not null && longitude is not null ? value : null;
    }

    /// <summary>
    /// Computes the initial great-circle bearing from first to second in degrees clockwise from
    /// north, shifted into the range 0 to below 360. Due east along the equator gives 90, and due
    /// west gives -90 + 360 = 270. It is null when either end lacks a coordinate.
    /// </summary>
    private static double? CoordinateBearing(JsonElement first, JsonElement second)
    {
        var firstLatitude = Number(first, "latitude") ?? Number(first, "lat");
        var firstLongitude = Number(first, "longitude") ?? Number(first, "lon");
        var secondLatitude = Number(second, "latitude") ?? Number(second, "lat");
        var secondLongitude = Number(second, "longitude") ?? Number(second, "lon");
        if (firstLatitude is null || firstLongitude is null || secondLatitude is null || secondLongitude is null) return null;
        var firstLatitudeRadians = firstLatitude.Value * Math.PI / 180;
        var secondLatitudeRadians = secondLatitude.Value * Math.PI / 180;
        var longitudeDelta = (secondLongitude.Value - firstLongitude.Value) * Math.PI / 180;
        var y = Math.Sin(longitudeDelta) * Math.Cos(secondLatitudeRadians);
        var x = Math.Cos(firstLatitudeRadians) * Math.Sin(secondLatitudeRadians)
            - Math.Sin(firstLatitudeRadians) * Math.Cos(secondLatitudeRadians) * Math.Cos(longitudeDelta);
        return (Math.Atan2(y, x) * 180 / Math.PI + 360) % 360;
    }

    private static double? CoordinateDistance(JsonElement first, JsonElement second)
    {
        var firstLatitude = Number(first, "latitude") ?? Number(first, "lat");
        var firstLongitude = Number(first, "longitude") ?? Number(first, "lon");
        var secondLatitude = Number(second, "latitude") ?? Number(second, "lat");
        var secondLongitude = Number(second, "longitude") ?? Number(second, "lon");
        return firstLatitude is null || firstLongitude is null || secondLatitude is null || secondLongitude is null
            ? null
            : CoordinateDistance(firstLatitude.Value, firstLongitude.Value, secondLatitude.Value, secondLongitude.Value);
    }

    /// <summary>
    /// Haversine distance in metres on a sphere of radius 6371000 m; two points 0.00001° of
    /// latitude apart are about 1.11 m apart. Clamping 1 - value at zero keeps the square root
    /// defined when rounding pushes value slightly above 1.
    /// </summary>
    private static double CoordinateDistance(double lat1, double lon1, double lat2, double lon2)
    {
        var latitudeDelta = (lat2 - lat1) * Math.PI / 180;
        var longitudeDelta = (lon2 - lon1) * Math.PI / 180;
        var value = Math.Pow(Math.Sin(latitudeDelta / 2), 2)
            + Math.Cos(lat1 * Math.PI / 180) * Math.Cos(lat2 * Math.PI / 180)
            * Math.Pow(Math.Sin(longitudeDelta / 2), 2);
        return 6371000 * 2 * Math.Atan2(Math.Sqrt(value), Math.Sqrt(Math.Max(0, 1 - value)));
    }

    /// <summary>
    /// Six decimals resolve about 0.11 m of latitude, finer than the 0.5 m acceptance used for
    /// coordinates.
    /// </summary>
    private static string FormatCoordinate(double latitude, double longitude) => $"{latitude:0.######}, {longitude:0.######}";
    /// <summary>
    /// Numeric codes of the saved finish action, also shown in brackets by ActionLabel.
    /// </summary>
    private static class FinishAction { public const int Hover = 0; public const int Return = 1; public const int Land = 2; }
}

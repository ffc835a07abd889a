/*
 * Holds the input of a self-check session and the mission read from a ground station, and turns
 * both into labelled display fields. SelfCheckTask carries the session identifiers and an
 * ExpectedValues bag of JSON values, while MissionSnapshot carries the station source and its own
 * JSON value bag. Both bags treat a missing, null or undefined key as absent and read values
 * through shared helpers that accept a JSON number or a numeric string. CoordinateDisplayFields
 * joins the two: the coordinate checks listed in the expected values choose which snapshot points
 * get their latitude and longitude shown.
 */
using System.Text.Json;
namespace Veltadex.SelfCheck;
public sealed class SelfCheckTask
{
    public string SessionId { get; init; } = "";
    public string CallbackToken { get; init; } = "";
    public string ReturnUrl { get; init; } = "";
    public string QuestionId { get; init; } = "";
    public string Schema { get; init; } = "";
    public string Title { get; init; } = "预规划题目";
    public string QuestionText { get; init; } = "";
    public ExpectedValues Expected { get; init; } = new();
}
public sealed class ExpectedValues
{
    public Dictionary<string, JsonElement> Values { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A key present with a JSON null counts as absent, so every typed reader below returns its
    /// fallback for it.
    /// </summary>
    public bool Has(string key) => Values.ContainsKey(key) && Values[key].ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined);
    public string String(string key, string fallback = "") => Has(key) ? ElementText(Values[key], fallback) : fallback;
    /// <summary>
    /// The pattern binds before &amp;&amp;, so GetBoolean only runs on a true or false element. A
    /// string such as "true" reads as false.
    /// </summary>
    public bool Bool(string key) => Has(key) && Values[key].ValueKind is JsonValueKind.True or JsonValueKind.False && Values[key].GetBoolean();
    public double? Number(string key) => Has(key) ? ElementNumber(Values[key]) : null;
    /// <summary>
    /// Each call enumerates the element into a new list. A non-array value gives an empty list
    /// rather than an exception.
    /// </summary>
    public IReadOnlyList<JsonElement> Array(string key) => Has(key) && Values[key].ValueKind == JsonValueKind.Array ? Values[key].EnumerateArray().ToList() : [];
    public JsonElement? Object(string key) => Has(key) && Values[key].ValueKind == JsonValueKind.Object ? Values[key] : null;
    public IEnumerable<DisplayField> DisplayFields()
    {
        (string Key, string Label, string Unit)[] fields = [("altitude", "航线高度", " m"), ("speed", "水平速度", " m/s"), ("verticalSpeed", "垂直速度", " m/s"), ("hold1", "停留时间", " s"), ("loops", "循环圈数", " 圈"), ("finishActionMode", "完成动作", ""), ("finishRouteMode", "完成路径", ""), ("finishTargetKind", "完成目标", ""), ("hasAvoidPoint", "避让点", "")];
        foreach (var field in fields)
        {
            if (!Has(field.Key)) continue;
            // The avoid-point flag is shown as "有" or "无" text. Every other field goes through
            // ElementText, so booleans there show as "是" or "否".
            var value = field.Key == "hasAvoidPoint" ? (Bool(field.Key) ? "有" : "无") : String(field.Key);
            yield return new DisplayField(field.Label, value + field.Unit);
        }
    }
    /// <summary>
    /// Numeric strings are parsed with the invariant culture, so "12.5" gives 12.5 while "12,5"
    /// gives null.
    /// </summary>
    public static double? ElementNumber(JsonElement element) => element.ValueKind == JsonValueKind.Number && element.TryGetDouble(out var number) ? number : element.ValueKind == JsonValueKind.String && double.TryParse(element.GetString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out number) ? number : null;
    /// <summary>
    /// Numbers keep their raw JSON text, so 12.50 displays as "12.50" and not as a reformatted
    /// double.
    /// </summary>
    public static string ElementText(JsonElement element, string fallback = "") => element.ValueKind switch { JsonValueKind.String => element.GetString() ?? fallback, JsonValueKind.Number => element.GetRawText(), JsonValueKind.True => "是", JsonValueKind.False => "否", _ => fallback };
}
public sealed class MissionSnapshot
{
    public string Source { get; init; } = "";
    public string SourceType { get; init; } = "";
    public string SourceTable { get; init; } = "";
    public string SourceJsonField { get; init; } = "";
    public string StructureFingerprint { get; init; } = "";
    public string SelectionMethod { get; init; } = "";
    public string Station { get; init; } = "";
    public string StationVersion { get; init; } = "";
    public int? CandidateTaskCount { get; init; }
    public int? ReadableTaskCount { get; init; }
    public string MissionName { get; init; } = "未命名任务";
    public Dictionary<string, JsonElement> Values { get; init; } = new(StringComparer.OrdinalIgnoreCase);

    public string StationLabel
    {
        get
        {
            // An empty StationVersion falls back to the version from the catalog entry for this
            // station.
            var definition = GroundStationCatalog.Resolve(Station);
            var version = string.IsNullOrWhiteSpace(StationVersion) ? definition.Version : StationVersion;
            // For the WKDES station, a missing explicit version shows the display name alone and
            // does not use the catalog version.
            if (string.IsNullOrWhiteSpace(StationVersion) && string.Equals(definition.Id, "WKDES", StringComparison.OrdinalIgnoreCase)) version = "";
            return string.IsNullOrWhiteSpace(version) ? definition.DisplayName : definition.DisplayName + " " + version;
        }
    }

    public bool Has(string key) => Values.ContainsKey(key) && Values[key].ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined);
    public double? Number(string key) => Has(key) ? ExpectedValues.ElementNumber(Values[key]) : null;
    public string String(string key, string fallback = "") => Has(key) ? ExpectedValues.ElementText(Values[key], fallback) : fallback;
    public IReadOnlyList<JsonElement> Array(string key) => Has(key) && Values[key].ValueKind == JsonValueKind.Array ? Values[key].EnumerateArray().ToList() : [];
    public JsonElement? Object(string key) => Has(key) && Values[key].ValueKind == JsonValueKind.Object ? Values[key] : null;
    public IEnumerable<DisplayField> DisplayFields()
    {
        (string Key, string Label, string Unit)[] fields = [
            ("pointCount", "航点数量", " 个"), ("altitude", "航线高度", " m"), ("returnAltitude", "返航高度", " m"), ("speed", "水平速度", " m/s"),
            ("returnSpeed", "返航速度", " m/s"), ("verticalSpeed", "爬升速度", " m/s"), ("descentSpeed", "下降速度", " m/s"), ("hold1", "停留时间", " s"),
            ("loops", "循环圈数", " 圈"), ("finishAction", "完成动作值", "")];
        foreach (var field in fields) if (Has(field.Key)) yield return new DisplayField(field.Label, String(field.Key) + field.Unit);
    }

    public IEnumerable<DisplayField> CoordinateDisplayFields(ExpectedValues expected)
    {
        // Fields appear only for points the expected values ask to check, in the order of that
        // list.
        var checks = expected.Array("coordinateChecks");
        if (checks.Count == 0) yield break;
        foreach (var check in checks)
        {
            // A check without a readable "point" label is skipped, so malformed entries produce no
            // row.
            var label = check.ValueKind == JsonValueKind.Object && check.TryGetProperty("point", out var pointElement) ? ExpectedValues.ElementText(pointElement) : "";
            if (string.IsNullOrWhiteSpace(label)) continue;
            JsonElement? element = null;
            var displayLabel = label + "点经纬度";
            if (string.Equals(label, "H", StringComparison.OrdinalIgnoreCase))
            {
                // The home point is preferred, and the takeoff object is the fallback when no home
                // is recorded.
                element = Object("home") ?? Object("takeoff");
                displayLabel = "H点经纬度";
            }
            else if (string.Equals(label, "avoid", StringComparison.OrdinalIgnoreCase))
            {
                // The avoid point is taken by position as the first waypoint, without looking at
                // any index field.
                element = WaypointAt(0);
                displayLabel = "1点（避让点）经纬度";
            }
            else if (int.TryParse(label, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var ordinal))
            {
                // The task schema uses 1-based waypoint ordinals; the station waypoint index can include the avoid point.
                var stationIndex = ordinal + (expected.Bool("hasAvoidPoint") ? 1 : 0);
                // For example, ordinal 2 with an avoid point present gives station index 3, and
                // without one gives station index 2.
                element = WaypointByStationIndex(stationIndex);
            }
            // Either key spelling is accepted. A point missing either coordinate produces no
            // field.
            var latitude = element is null ? null : Number(element.Value, "latitude") ?? Number(element.Value, "lat");
            var longitude = element is null ? null : Number(element.Value, "longitude") ?? Number(element.Value, "lon");
            // The format keeps up to eight decimals and drops trailing zeros, so 30.1 shows as
            // "30.1".
            if (latitude is not null && longitude is not null) yield return new DisplayField(displayLabel, $"{latitude.Value:0.########}, {longitude.Value:0.########}");
        }
    }

    private JsonElement? WaypointAt(int zeroBasedIndex)
    {
        var points = Array("waypoints");
        // An out-of-range index returns null instead of throwing, so a missing avoid point just
        // yields no row.
        return zeroBasedIndex >= 0 && zeroBasedIndex < points.Count ? points[zeroBasedIndex] : null;
    }

    private JsonElement? WaypointByStationIndex(int stationIndex)
    {
        // Station indices start at 1, so zero or a negative value matches nothing.
        if (stationIndex <= 0) return null;
        // A waypoint whose own "index" number equals the station index is preferred over its
        // position in the array.
        var point = Array("waypoints").FirstOrDefault(point => Number(point, "index") is { } number && number == stationIndex);
        // When no waypoint matches, FirstOrDefault returns a default element of kind Undefined.
        // The code then falls back to position, so index 3 reads waypoints[2].
        return point.ValueKind == JsonValueKind.Undefined ? WaypointAt(stationIndex - 1) : point;
    }

    /// <summary>
    /// A non-object element or a missing key gives null, which lets the callers chain alternative
    /// key names with ??.
    /// </summary>
    private static double? Number(JsonElement element, string key) => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(key, out var value) ? ExpectedValues.ElementNumber(value) : null;
}

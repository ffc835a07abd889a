/*
 * Holds the two sides of a self-check session: the task with its expected values, and a snapshot
 * of the mission read from a ground station. ExpectedValues and MissionSnapshot both keep loosely
 * typed JSON in a case-insensitive dictionary. Their typed readers treat a missing, null or
 * mismatched value as absent instead of throwing. Their DisplayFields methods turn a fixed list of
 * keys into labelled rows and skip absent keys. CoordinateDisplayFields joins the two sides: it
 * reads the points to check from the expected values and finds their coordinates among the
 * snapshot's waypoints.
 */
namespace Veltadex.SelfCheck
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text.Json;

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
        /// <summary>
        /// Keys ignore case. A key whose JSON value is null counts as absent for every reader
        /// below.
        /// </summary>
        public Dictionary<string, JsonElement> Values { get; init; } = new(StringComparer.OrdinalIgnoreCase);

        public bool Has(string key)
        {
            return Values.ContainsKey(key) && Values[key].ValueKind is not JsonValueKind.Null and not JsonValueKind.Undefined;
        }

        public string String(string key, string fallback = "")
        {
            return Has(key) ? ElementText(Values[key], fallback) : fallback;
        }

        public bool Bool(string key)
        {
            // Only real JSON booleans count. A string "true", a number or an absent key all give
            // false.
            return Has(key) && Values[key].ValueKind is JsonValueKind.True or JsonValueKind.False && Values[key].GetBoolean();
        }

        public double? Number(string key)
        {
            return Has(key) ? ElementNumber(Values[key]) : null;
        }

        /// <summary>
        /// Returns a new list copied out of the array. When the key is absent or not an array it
        /// returns an empty list, so callers never receive null.
        /// </summary>
        public IReadOnlyList<JsonElement> Array(string key)
        {
            return Has(key) && Values[key].ValueKind == JsonValueKind.Array
                ? Values[key].EnumerateArray().ToList()
                : new List<JsonElement>();
        }

        public JsonElement? Object(string key)
        {
            return Has(key) && Values[key].ValueKind == JsonValueKind.Object ? Values[key] : null;
        }

        public IEnumerable<DisplayField> DisplayFields()
        {
            // Each row pairs a key with its label and a unit that is appended to the value's text.
            var names = new (string Key, string Label, string Unit)[]
            {
                ("altitude", "航线高度", " m"), ("speed", "水平速度", " m/s"), ("verticalSpeed", "垂直速度", " m/s"),
                ("hold1", "停留时间", " s"), ("loops", "循环圈数", " 圈"), ("finishActionMode", "完成动作", ""),
                ("finishRouteMode", "完成路径", ""), ("finishTargetKind", "完成目标", ""), ("hasAvoidPoint", "避让点", "")
            };
            foreach (var (key, label, unit) in names)
            {
                if (!Has(key))
                {
                    continue;
                }
                // The avoid-point flag is shown as a yes/no word through Bool. Every other key
                // uses its text form, so an altitude of 120 becomes "120 m".
                var value = key == "hasAvoidPoint" ? Bool(key) ? "有" : "无" : String(key);
                yield return new DisplayField(label, value + unit);
            }
        }

        public static double? ElementNumber(JsonElement element)
        {
            // JSON numbers are used directly. Numeric strings are parsed with the invariant
            // culture, so "12.5" gives 12.5, while "12,5" or any other value kind gives null.
            if (element.ValueKind == JsonValueKind.Number && element.TryGetDouble(out var number))
            {
                return number;
            }
            return element.ValueKind == JsonValueKind.String && double.TryParse(element.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out number) ? number : null;
        }

        /// <summary>
        /// Numbers keep their raw JSON text, so 120.0 stays "120.0" instead of being reformatted.
        /// Arrays, objects and null return the fallback.
        /// </summary>
        public static string ElementText(JsonElement element, string fallback = "") => element.ValueKind switch
        {
            JsonValueKind.String => element.GetString() ?? fallback,
            JsonValueKind.Number => element.GetRawText(),
            JsonValueKind.True => "是",
            JsonValueKind.False => "否",
            _ => fallback
        };
    }

    public sealed class MissionSnapshot
    {
        public string Source { get; init; } = "";
        public string SourceType { get; init; } = "";
        public string SourceTable { get; init; } = "";
        public string SourceJsonField { get; init; } = "";
        public string StructureFingerprint { get; init; } = "";
        public string SelectionMethod { get; init; } = "";
        public int? CandidateTaskCount { get; init; }
        public int? ReadableTaskCount { get; init; }
        public string Station { get; init; } = "";
        public string StationVersion { get; init; } = "";
        public string MissionName { get; init; } = "未命名任务";
        public Dictionary<string, JsonElement> Values { get; init; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Uses StationVersion when it is set, and otherwise the version from GroundStationCatalog.
        /// For the WKDES station with no explicit version, the version is dropped and only the
        /// display name is shown.
        /// </summary>
        public string StationLabel
        {
            get
            {
                var station = GroundStationCatalog.Resolve(Station);
                var version = string.IsNullOrWhiteSpace(StationVersion) ? station.Version : StationVersion;
                if (string.IsNullOrWhiteSpace(StationVersion) && string.Equals(station.Id, "WKDES", StringComparison.OrdinalIgnoreCase))
                {
                    version = "";
                }
                return string.IsNullOrWhiteSpace(version) ? station.DisplayName : station.DisplayName + " " + version;
            }
        }

        /// <summary>
        /// Follows the same absence rule as ExpectedValues.Has, and the readers below reuse its
        /// conversions.
        /// </summary>
        public bool Has(string key) => Values.ContainsKey(key) && Values[key].ValueKind is not JsonValueKind.Null and not JsonValueKind.Undefined;

        public double? Number(string key) => Has(key) ? ExpectedValues.ElementNumber(Values[key]) : null;

        public string String(string key, string fallback = "") => Has(key) ? ExpectedValues.ElementText(Values[key], fallback) : fallback;

        public IReadOnlyList<JsonElement> Array(string key)
        {
            return Has(key) && Values[key].ValueKind == JsonValueKind.Array ? Values[key].EnumerateArray().ToList() : new List<JsonElement>();
        }

        public JsonElement? Object(string key)
        {
            return Has(key) && Values[key].ValueKind == JsonValueKind.Object ? Values[key] : null;
        }

        /// <summary>
        /// Unlike the expected side, every value here is shown as text with its unit, including
        /// finishAction.
        /// </summary>
        public IEnumerable<DisplayField> DisplayFields()
        {
            var names = new (string Key, string Label, string Unit)[]
            {
                ("pointCount", "航点数量", " 个"), ("altitude", "航线高度", " m"), ("returnAltitude", "返航高度", " m"),
                ("speed", "水平速度", " m/s"), ("returnSpeed", "返航速度", " m/s"), ("verticalSpeed", "爬升速度", " m/s"),
                ("descentSpeed", "下降速度", " m/s"), ("hold1", "停留时间", " s"), ("loops", "循环圈数", " 圈"),
                ("finishAction", "完成动作值", "")
            };
            foreach (var (key, label, unit) in names)
            {
                if (Has(key))
                {
                    yield return new DisplayField(label, String(key) + unit);
                }
            }
        }

        public IEnumerable<DisplayField> CoordinateDisplayFields(ExpectedValues expected)
        {
            // Each check should be an object whose point property names H, avoid or a number. With
            // no checks, no rows are produced.
            var checks = expected.Array("coordinateChecks");
            if (checks.Count == 0)
            {
                yield break;
            }
            foreach (var check in checks)
            {
                var point = check.ValueKind == JsonValueKind.Object && check.TryGetProperty("point", out var pointToken)
                    ? ExpectedValues.ElementText(pointToken)
                    : "";
                // Checks without a usable point name are skipped.
                if (string.IsNullOrWhiteSpace(point))
                {
                    continue;
                }
                JsonElement? selected = null;
                var label = point + "点经纬度";
                // H prefers the home object and falls back to takeoff.
                if (string.Equals(point, "H", StringComparison.OrdinalIgnoreCase))
                {
                    selected = Object("home") ?? Object("takeoff");
                    label = "H点经纬度";
                }
                else if (string.Equals(point, "avoid", StringComparison.OrdinalIgnoreCase))
                {
                    // The avoid point is the first waypoint in array order, whatever its index
                    // property holds.
                    selected = WaypointAt(0);
                    label = "1点（避让点）经纬度";
                }
                else if (int.TryParse(point, NumberStyles.Integer, CultureInfo.InvariantCulture, out var index))
                {
                    // Numbered points are counted after the avoid point when one exists. Point 2
                    // with an avoid point looks up station index 3.
                    var offset = expected.Bool("hasAvoidPoint") ? 1 : 0;
                    selected = WaypointByStationIndex(index + offset);
                }
                // Both the full and the short property names are accepted. No row is produced when
                // the point could not be resolved, when it lacks either coordinate, or when the
                // point string is neither H, avoid nor an integer.
                var latitude = selected is null ? null : Number(selected.Value, "latitude") ?? Number(selected.Value, "lat");
                var longitude = selected is null ? null : Number(selected.Value, "longitude") ?? Number(selected.Value, "lon");
                if (latitude.HasValue && longitude.HasValue)
                {
                    // Prints up to eight decimals and drops trailing zeros, so 22.5400 prints as
                    // 22.54.
                    yield return new DisplayField(label, $"{latitude.Value:0.########}, {longitude.Value:0.########}");
                }
            }
        }

        /// <summary>
        /// Returns null instead of throwing when the index falls outside the waypoint array.
        /// </summary>
        private JsonElement? WaypointAt(int zeroBasedIndex)
        {
            var waypoints = Array("waypoints");
            return zeroBasedIndex < 0 || zeroBasedIndex >= waypoints.Count ? null : waypoints[zeroBasedIndex];
        }

        private JsonElement? WaypointByStationIndex(int stationIndex)
        {
            // Station indexes start at 1, so zero and negative values have no waypoint.
            if (stationIndex <= 0)
            {
                return null;
            }
            // Prefers a waypoint whose own index property equals the requested number. When none
            // matches, FirstOrDefault yields a default element of kind Undefined, and the position
            // stationIndex-1 is used instead. For example, index 3 falls back to waypoints[2].
            var point = Array("waypoints").FirstOrDefault(point => Number(point, "index") == stationIndex);
            return point.ValueKind == JsonValueKind.Undefined ? WaypointAt(stationIndex - 1) : point;
        }

        /// <summary>
        /// Reads a numeric property from a waypoint or point object. A non-object or a missing
        /// property gives null.
        /// </summary>
        private static double? Number(JsonElement element, string key)
        {
            return element.ValueKind == JsonValueKind.Object && element.TryGetProperty(key, out var value)
                ? ExpectedValues.ElementNumber(value)
                : null;
        }
    }
}

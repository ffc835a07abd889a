/*
 * Defines the result row for one self-check comparison and fills in its display metadata. A check
 * produces a CheckItem carrying a status, a key, and the expected and actual text. Enrich then
 * returns a copy with a position, a difference text and a major/error category looked up by key in
 * a case-insensitive table, using default texts when the key is unknown. The status also decides
 * the badge text and colour shown for the row.
 */
namespace Veltadex.SelfCheck;
public sealed record DisplayField(string Label, string Value);
public sealed record CheckItem(CheckStatus Status, string Key, string Label, string Expected, string Actual, string Suggestion)
{
    /// <summary>
    /// The default arm covers Error and any other status value, so they all get the "needs change"
    /// text and the red badge below.
    /// </summary>
    public string StatusText => Status switch { CheckStatus.Pass => "通过", CheckStatus.Warning => "确认", CheckStatus.Incomplete => "未采集", _ => "修改" };
    public string BadgeColor => Status switch { CheckStatus.Pass => "#2E9E6F", CheckStatus.Warning => "#C9821E", CheckStatus.Incomplete => "#7A8793", _ => "#D9505E" };
    public string Comparison => "标准：" + Expected + "    当前：" + Actual;
    public string Position { get; init; } = "";
    public string Difference { get; init; } = "";
    public string MajorCategory { get; init; } = "";
    public string ErrorCategory { get; init; } = "";
    public bool AutoClassified { get; init; }
    public string FailureCode { get; init; } = "";
}
public static class SelfCheckMetadata
{
    public static CheckItem Enrich(CheckItem item)
    {
        // An unknown key leaves category as the default tuple, with both parts null, which the
        // null-coalescing fallbacks below turn into the catch-all texts.
        Categories.TryGetValue(item.Key, out var category);
        // Auto-classification needs an Error status and a specific category, so read and bridge
        // failures, which map to the catch-all "其他", never count as auto-classified.
        var auto = item.Status == CheckStatus.Error && !string.IsNullOrWhiteSpace(category.Error) && category.Error != "其他";
        // A Difference already set by the check is kept; only an empty one gets the generic
        // wording for its status.
        var difference = string.IsNullOrWhiteSpace(item.Difference) ? item.Status switch { CheckStatus.Pass => "符合标准", CheckStatus.Warning => "接近标准，需确认", CheckStatus.Incomplete => "未采集", _ => "与标准值不一致" } : item.Difference;
        return item with
        {
            Position = string.IsNullOrWhiteSpace(item.Position) ? item.Label : item.Position,
            Difference = difference,
            MajorCategory = category.Major ?? "待确认或数据异常",
            ErrorCategory = item.Status == CheckStatus.Error ? category.Error ?? "其他" : "",
            AutoClassified = auto
        };
    }

    /// <summary>
    /// Keys match case-insensitively. Several keys can share one error category, for example the
    /// three consistency checks.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, (string Major, string Error)> Categories = new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase)
    {
        ["mission.route_altitude"] = ("高度与飞行参数", "高度或高度分段错误"),
        ["mission.horizontal_speed"] = ("高度与飞行参数", "水平速度错误"),
        ["mission.vertical_speed"] = ("高度与飞行参数", "垂直速度错误"),
        ["mission.loops"] = ("高度与飞行参数", "循环圈数错误"),
        ["mission.return_altitude_consistency"] = ("航线结构与执行逻辑", "任务参数一致性错误"),
        ["mission.return_speed_consistency"] = ("航线结构与执行逻辑", "任务参数一致性错误"),
        ["mission.descent_speed_consistency"] = ("航线结构与执行逻辑", "任务参数一致性错误"),
        ["route.waypoint_count"] = ("航线结构与执行逻辑", "航点数量或任务结构错误"),
        ["mission.hold_time.normal"] = ("高度与飞行参数", "停留时间错误"),
        ["mission.hold_time.special"] = ("高度与飞行参数", "停留时间错误"),
        ["route.avoid_point.altitude"] = ("高度与飞行参数", "高度或高度分段错误"),
        ["route.home.altitude"] = ("高度与飞行参数", "高度或高度分段错误"),
        ["route.coordinate"] = ("距离、夹角与坐标", "经纬度/坐标关系错误"),
        ["route.home_to_avoid.heading"] = ("方位、航向与风向", "方位/航向判断错误"),
        ["route.home_to_avoid.distance"] = ("距离、夹角与坐标", "距离/尺寸判断错误"),
        ["route.segment.heading"] = ("方位、航向与风向", "方位/航向判断错误"),
        ["route.segment.distance"] = ("距离、夹角与坐标", "距离/尺寸判断错误"),
        ["mission.finish_action"] = ("航线结构与执行逻辑", "完成动作错误"),
        ["mission.finish_target"] = ("航线结构与执行逻辑", "完成动作目标点错误"),
        ["mission.finish_target_point"] = ("航线结构与执行逻辑", "完成动作目标点错误"),
        ["mission.finish_hold_time"] = ("高度与飞行参数", "停留时间错误"),
        ["mission.finish_return_route"] = ("航线结构与执行逻辑", "返航路径或任务结构错误"),
        ["route.closure"] = ("航线结构与执行逻辑", "闭合点关系错误"),
        ["mission.read"] = ("待确认或数据异常", "其他"),
        ["bridge.start"] = ("待确认或数据异常", "其他"),
        ["bridge.result"] = ("待确认或数据异常", "其他"),
        ["bridge.error"] = ("待确认或数据异常", "其他")
    };
}

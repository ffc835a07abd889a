/*
 * Defines the result row of a self-check and attaches classification metadata to it. Each
 * CheckItem carries a status and the expected and actual values. Its computed properties turn the
 * status into display text and a badge colour. SelfCheckMetadata.Enrich looks up the item's Key in
 * a fixed category table. It returns a copy with position, difference text and categories filled
 * in, and leaves the original record unchanged.
 */
namespace Veltadex.SelfCheck
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Immutable result of one check. The init-only properties below start empty, and Enrich fills
    /// in the ones left blank through a with-expression.
    /// </summary>
    public sealed record CheckItem(
        CheckStatus Status,
        string Key,
        string Label,
        string Expected,
        string Actual,
        string Suggestion)
    {
        /// <summary>
        /// Any status not matched by the earlier arms, Error included, falls to the last arm.
        /// </summary>
        public string StatusText => Status switch
        {
            CheckStatus.Pass => "通过",
            CheckStatus.Warning => "确认",
            CheckStatus.Incomplete => "未采集",
            _ => "修改"
        };

        /// <summary>
        /// Uses the same status mapping as StatusText, with the last arm covering Error and any
        /// other value.
        /// </summary>
        public string BadgeColor => Status switch
        {
            CheckStatus.Pass => "#2E9E6F",
            CheckStatus.Warning => "#C9821E",
            CheckStatus.Incomplete => "#7A8793",
            _ => "#D9505E"
        };

        /// <summary>
        /// Concatenates the raw strings as given, so an empty Actual still produces the label with
        /// nothing after it.
        /// </summary>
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
        /// <summary>
        /// Keys compare without regard to case, so "Route.Closure" finds the same entry. Keys
        /// mapped to the generic error category count as unclassified in Enrich.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, (string Major, string Error)> Categories =
            new Dictionary<string, (string Major, string Error)>(StringComparer.OrdinalIgnoreCase)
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

        public static CheckItem Enrich(CheckItem item)
        {
            // A missing key leaves metadata as the default tuple, whose two strings are null. The
            // ?? fallbacks below depend on that.
            _ = Categories.TryGetValue(item.Key, out var metadata);
            // An item counts as auto-classified only when its status is Error and its key maps to
            // a specific error category. "route.closure" with Error gives true. "bridge.error", an
            // unknown key or any non-Error status gives false.
            var automatic = item.Status == CheckStatus.Error
                && !string.IsNullOrWhiteSpace(metadata.Error)
                && metadata.Error != "其他";
            // Position and Difference already set by the caller are kept. Blank ones are replaced
            // by the label and a status-based phrase. ErrorCategory stays empty unless the status
            // is Error.
            return item with
            {
                Position = string.IsNullOrWhiteSpace(item.Position) ? item.Label : item.Position,
                Difference = string.IsNullOrWhiteSpace(item.Difference)
                    ? item.Status switch
                    {
                        CheckStatus.Pass => "符合标准",
                        CheckStatus.Warning => "接近标准，需确认",
                        CheckStatus.Incomplete => "未采集",
                        _ => "与标准值不一致"
                    }
                    : item.Difference,
                MajorCategory = metadata.Major ?? "待确认或数据异常",
                ErrorCategory = item.Status == CheckStatus.Error ? metadata.Error ?? "其他" : "",
                AutoClassified = automatic
            };
        }
    }
}

/*
 * Works out which catalogued ground-station applications are running by checking process snapshots
 * from a provider against each catalogue definition, and builds a result with process, version and
 * support details. DetectAll reads the process list once and checks every catalogue entry against
 * that same list. Detect(string) runs the full scan and picks one station by id. Matching tries
 * the exact process name first, then the executable file stem, then a window-title prefix. The
 * lowest priority wins, and ties go to the lowest process id.
 */
namespace Veltadex.SelfCheck;

public sealed record GroundStationDetectionResult(
    bool IsRunning,
    string StationId,
    string DisplayName,
    int? ProcessId,
    string ProcessName,
    string ExecutablePath,
    string WindowTitle,
    GroundStationVersionInfo Version,
    string SupportLevel,
    string Message)
{
    /// <summary>
    /// 实时检测补充字段。它们不改变既有构造与序列化语义，只由检测服务填充。
    /// </summary>
    public string ReasonCode { get; init; } = "";

    public string MetadataReasonCode { get; init; } = "";

    /// <summary>
    /// Builds the not-running result: the catalogue definition supplies the id and display name,
    /// process fields stay empty, and the version and support level are "notRunning". The other
    /// not-running variants start from this value and override fields with a with expression.
    /// </summary>
    public static GroundStationDetectionResult NotRunning(string stationId)
    {
        var definition = GroundStationCatalog.Resolve(stationId);
        return new GroundStationDetectionResult(
            false,
            definition.Id,
            definition.DisplayName,
            null,
            "",
            "",
            "",
            new GroundStationVersionInfo("", "", "", false, "notRunning", "未运行"),
            "notRunning",
            $"未检测到{definition.DisplayName}。请先打开地面站。")
        {
            ReasonCode = "station_not_running"
        };
    }

}

public sealed record GroundStationVersionInfo(
    string FileVersion,
    string ProductVersion,
    string DetectionSource,
    bool IsVerified,
    string SupportLevel,
    string DisplayText);

public sealed class GroundStationDetectionService
{
    private readonly IGroundStationProcessProvider _processProvider;

    /// <summary>
    /// A null provider falls back to the Windows provider, so callers can inject snapshots through
    /// this parameter.
    /// </summary>
    public GroundStationDetectionService(IGroundStationProcessProvider? processProvider = null)
    {
        _processProvider = processProvider ?? new WindowsGroundStationProcessProvider();
    }

    /// <summary>
    /// Runs a complete DetectAll scan even for one station. Ids compare case-insensitively, and an
    /// id with no result gets NotRunning for that id.
    /// </summary>
    public GroundStationDetectionResult Detect(string stationId)
    {
        return DetectAll()
            .FirstOrDefault(result => string.Equals(result.StationId, stationId, StringComparison.OrdinalIgnoreCase))
            ?? GroundStationDetectionResult.NotRunning(stationId);
    }

    public IReadOnlyList<GroundStationDetectionResult> DetectAll()
    {
        IReadOnlyList<GroundStationProcessSnapshot> processes;
        // The catch takes any exception, so a failing provider yields one result per catalogue
        // entry instead of an exception.
        try
        {
            processes = _processProvider.GetProcesses();
        }
        catch
        {
            // 进程 API 本身异常时直接返回字段级未知，绝不通过 OpenProcess 或返回原始异常补救。
            return GroundStationCatalog.All.Select(definition => GroundStationDetectionResult.NotRunning(definition.Id) with
            {
                ReasonCode = "metadata_denied",
                MetadataReasonCode = "metadata_denied",
                Message = $"无法读取 Windows 进程信息，暂不能确认{definition.DisplayName}是否运行。"
            }).ToArray();
        }
        // Every definition sees the same process list, so one process can be reported for more
        // than one station if their candidate names overlap.
        return GroundStationCatalog.All
            .Select(definition => Detect(definition, processes))
            .ToArray();
    }

    private static GroundStationDetectionResult Detect(
        GroundStationDefinition definition,
        IReadOnlyList<GroundStationProcessSnapshot> processes)
    {
        // Each process gets at most one match, from the first rule it meets. Ordering by Priority
        // and then ProcessId keeps the choice stable: two name matches with ids 812 and 344
        // resolve to 344.
        var matched = processes
            .Select(process => MatchProcess(process, definition))
            .Where(match => match is not null)
            .Select(match => match!)
            .OrderBy(match => match.Priority)
            .ThenBy(match => match.Snapshot.ProcessId)
            .ToList();

        if (matched.Count == 0)
        {
            // With no match, a process whose name starts with a candidate followed by '.', '-' or
            // '_' (candidate "Foo", process "Foo-beta") is reported only as a suspect. IsRunning
            // stays false, but its name and metadata flag are kept.
            var possibleProcess = processes.FirstOrDefault(process => definition.ProcessNames.Any(candidate =>
                process.ProcessName.StartsWith(candidate + ".", StringComparison.OrdinalIgnoreCase) ||
                process.ProcessName.StartsWith(candidate + "-", StringComparison.OrdinalIgnoreCase) ||
                process.ProcessName.StartsWith(candidate + "_", StringComparison.OrdinalIgnoreCase)));
            if (possibleProcess is not null)
            {
                return GroundStationDetectionResult.NotRunning(definition.Id) with
                {
                    ReasonCode = "process_name_unmatched",
                    ProcessName = possibleProcess.ProcessName,
                    MetadataReasonCode = possibleProcess.MetadataDenied ? "metadata_denied" : "",
                    Message = $"发现疑似{definition.DisplayName}进程，但进程名不在已登记候选中；尚未确认识别。"
                };
            }
            return GroundStationDetectionResult.NotRunning(definition.Id);
        }

        var selected = matched[0];
        return CreateResult(selected.Snapshot, definition, selected.ReasonCode);
    }

    private static ProcessMatch? MatchProcess(
        GroundStationProcessSnapshot process,
        GroundStationDefinition definition)
    {
        // Only the process name is trimmed. The executable stem and the keywords are compared as
        // they are, and titles only have leading whitespace removed.
        var processName = process.ProcessName.Trim();
        if (definition.ProcessNames.Any(candidate => string.Equals(candidate, processName, StringComparison.OrdinalIgnoreCase)))
            return new ProcessMatch(process, "process_name", 0);

        // This rule covers processes whose reported name differs from their executable file name
        // but whose file name is a candidate.
        var executableName = GetExecutableStem(process.ExecutablePath);
        if (definition.ProcessNames.Any(candidate => string.Equals(candidate, executableName, StringComparison.OrdinalIgnoreCase)))
            return new ProcessMatch(process, "executable_name", 1);

        // 新增窗口标题规则时必须逐项验证：泛化标题不能升级为唯一标识，亦避免浏览器/编辑器误报。
        if (!new[] { "msedge", "chrome", "firefox", "explorer", "Code", "devenv", "notepad", "WINWORD", "Codex", "地小站自助检查工具" }.Contains(processName, StringComparer.OrdinalIgnoreCase)
            && definition.WindowTitleKeywords.Any(keyword =>
                !string.IsNullOrWhiteSpace(keyword) &&
                process.WindowTitle.TrimStart().StartsWith(keyword, StringComparison.OrdinalIgnoreCase) &&
                // ASCII 关键词（如 QGC/Mission）会出现在英文名的合法后缀中
                // （如 QGroundControl、MissionPlanner）；中文关键词不受此误报影响。
                (keyword.Any(character => character > 127) ||
                 process.WindowTitle.TrimStart().Length == keyword.Length ||
                 !char.IsLetterOrDigit(process.WindowTitle.TrimStart()[keyword.Length]))))
            return new ProcessMatch(process, "window_title", 2);
        // A null here is dropped by the caller's Where filter. For all-ASCII keywords, the title
        // rule above needs the character after the keyword to be absent or not a letter or digit,
        // so "QGC" matches "QGC - link" but not "QGCx".
        return null;
    }

    private static GroundStationDetectionResult CreateResult(
        GroundStationProcessSnapshot process,
        GroundStationDefinition definition,
        string reasonCode)
    {
        // The version is resolved from the snapshot's own file and product version strings.
        var version = ResolveVersion(definition, process.FileVersion, process.ProductVersion);
        var reason = ReasonText(reasonCode);
        // The short fallback message is used only when the path, title and both version strings
        // are all blank.
        var message = string.IsNullOrWhiteSpace(process.ExecutablePath) &&
                      string.IsNullOrWhiteSpace(process.WindowTitle) &&
                      string.IsNullOrWhiteSpace(process.FileVersion) &&
                      string.IsNullOrWhiteSpace(process.ProductVersion)
            ? $"已检测到{definition.DisplayName}进程，但 Windows 未提供可读取的版本信息。"
            : $"已检测到{definition.DisplayName}，识别依据：{reason}；版本状态：{version.DisplayText}";
        // A process id of zero or less becomes null, and the result's support level repeats the
        // version's support level.
        return new GroundStationDetectionResult(
            true,
            definition.Id,
            definition.DisplayName,
            process.ProcessId > 0 ? process.ProcessId : null,
            process.ProcessName,
            process.ExecutablePath,
            process.WindowTitle,
            version,
            version.SupportLevel,
            message)
        {
            ReasonCode = reasonCode,
            MetadataReasonCode = process.MetadataDenied ? "metadata_denied" : ""
        };
    }

    private static GroundStationVersionInfo ResolveVersion(
        GroundStationDefinition definition,
        string? fileVersion,
        string? productVersion)
    {
        // Blank values and the listed zero sentinels become empty strings. The file version is
        // preferred for display, and the product version is shown only when the file version is
        // unusable.
        var cleanFileVersion = IsUsableVersion(fileVersion) ? fileVersion! : "";
        var cleanProductVersion = IsUsableVersion(productVersion) ? productVersion! : "";
        var hasVersion = cleanFileVersion.Length > 0 || cleanProductVersion.Length > 0;
        var displayed = cleanFileVersion.Length > 0 ? cleanFileVersion : cleanProductVersion;
        // "supported" needs both a usable version and an implemented adapter. An adapter without a
        // version gives "limited", and a missing adapter gives "unsupported" whatever the version.
        // IsVerified is always false here.
        var support = hasVersion && definition.AdapterImplemented
            ? "supported"
            : definition.AdapterImplemented ? "limited" : "unsupported";
        return new GroundStationVersionInfo(
            cleanFileVersion,
            cleanProductVersion,
            hasVersion ? "Windows 文件版本信息" : "进程/窗口特征",
            false,
            support,
            support == "supported"
                ? displayed + "（已接入，仍建议实机验证）"
                : support == "limited" ? "已识别，版本信息不完整" : "未适配");
    }

    /// <summary>
    /// Any unknown reason code maps to the generic process-feature text.
    /// </summary>
    private static string ReasonText(string reasonCode)
    {
        return reasonCode switch
        {
            "process_name" => "进程名",
            "executable_name" => "可执行文件名",
            "window_title" => "窗口标题",
            _ => "进程特征"
        };
    }

    /// <summary>
    /// Example: "C:/Apps/Tool.v2.exe" becomes "C:\Apps\Tool.v2.exe", whose last segment is
    /// "Tool.v2.exe", and cutting at the last dot gives "Tool.v2". A name like ".exe" has its dot
    /// at index 0 and is returned whole.
    /// </summary>
    private static string GetExecutableStem(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "";
        var fileName = path.Replace('/', '\\').Split('\\').LastOrDefault() ?? "";
        var dot = fileName.LastIndexOf('.');
        return dot <= 0 ? fileName : fileName[..dot];
    }

    /// <summary>
    /// The comparison is exact, so values such as "0.0.0" or a zero string with surrounding spaces
    /// still count as usable.
    /// </summary>
    private static bool IsUsableVersion(string? value)
    {
        return !string.IsNullOrWhiteSpace(value) &&
               value != "0.0.0.0" &&
               value != "0.0" &&
               value != "0";
    }

    /// <summary>
    /// A lower Priority wins: 0 for process name, 1 for executable name, 2 for window title.
    /// </summary>
    private sealed record ProcessMatch(
        GroundStationProcessSnapshot Snapshot,
        string ReasonCode,
        int Priority);
}

/*
 * Runs one self-check from the command line and writes the result as a JSON report. It parses
 * `--name value` pairs and detects running ground stations, unless a `--mission` fixture is given.
 * It then reads the task file and the mission (from the fixture or from the reader service) and
 * checks one against the other to get the items. A mission-read failure still yields an
 * "incomplete" report with one item and any mission candidates, while any other exception yields a
 * fixed "failed" report. A diagnostic section built from a source scan is then merged into the
 * report through `with` copies, and the JSON goes to a temporary file before being moved onto the
 * result path.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Veltadex.SelfCheck;

internal static class DesktopCheckBridge
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// Returns 2 when --task or --result is missing, otherwise 0 once the report is written. Errors
    /// while writing the result file are not caught here.
    /// </summary>
    public static async Task<int> RunAsync(string[] args)
    {
        var arguments = ParseArguments(args);
        if (!arguments.TryGetValue("task", out var taskPath) ||
            !arguments.TryGetValue("result", out var resultPath))
        {
            Console.Error.WriteLine(
                "Usage: dorlenia --task <task.json> --result <report.json> [--mission <mission.json>]");
            return 2;
        }

        DesktopCheckReport report;
        SelfCheckTask? task = null;
        MissionSnapshot? mission = null;
        // These start empty or null so that, after the generic catch, the diagnostic builder
        // receives no task, no mission and no items.
        IReadOnlyList<CheckItem> items = [];
        MissionReadException? missionError = null;
        // The mere presence of --mission switches to fixture mode, and its value is the fixture
        // path. Fixture mode skips station detection and source scanning.
        var fixtureMode = arguments.ContainsKey("mission");
        GroundStationDetectionResult[] stationCandidates = fixtureMode
            ? []
            : new GroundStationDetectionService().DetectAll().ToArray();
        var runningStations = stationCandidates.Where(result => result.IsRunning).ToArray();
        // With exactly one running station, that one is used. With none running, the first
        // candidate whose reason is process_name_unmatched or metadata_denied is kept for
        // diagnostics. With two or more running, nothing is chosen, and the reason code later
        // becomes multiple_stations_running.
        var stationResult = runningStations.Length == 1
            ? runningStations[0]
            : runningStations.Length <= 1
                ? stationCandidates.FirstOrDefault(result =>
                    result.ReasonCode is "process_name_unmatched" or "metadata_denied")
                : null;
        try
        {
            // A null parse result becomes an InvalidDataException, which reaches the generic catch
            // rather than the mission-read catch.
            task = SelfCheckTaskParser.Parse(await File.ReadAllTextAsync(taskPath)) ??
                   throw new InvalidDataException("检查任务格式无效或缺少标准答案字段。");
            // The `??` binds tighter than `?:`, so the reader gets the station id only when the
            // chosen station is running, and an empty string otherwise. A missing --mission-token
            // is passed as an empty string.
            mission = fixtureMode
                ? await ReadMissionFixtureAsync(arguments["mission"])
                : await new MissionReadService().ReadAsync(
                    null,
                    (stationResult?.IsRunning ?? false ? stationResult.StationId : ""),
                    arguments.GetValueOrDefault("mission-token", ""));
            items = CheckEngine.Check(task.Expected, mission);
            // The forced "incomplete" status overrides the status derived from the items whenever
            // the mission values flag partial data.
            report = CreateReport(
                task,
                mission.StationLabel,
                mission.MissionName,
                items,
                IsMissionIncomplete(mission) ? "incomplete" : null);
        }
        catch (MissionReadException exception)
        {
            // Kept so that the source lookup and the diagnostics can use the station, source and
            // candidates the reader reported.
            missionError = exception;
            items =
            [
                new CheckItem(
                    CheckStatus.Incomplete,
                    exception.FailureCode,
                    "任务读取",
                    "已保存且可读取的任务",
                    string.IsNullOrWhiteSpace(exception.UserMessage)
                        ? "未读取到已保存航线。请先在地面站保存航线，然后重新点击“检查航线”。"
                        : exception.UserMessage,
                    "先在地面站保存当前航线，再重新点击“检查航线”。")
                {
                    FailureCode = exception.FailureCode
                }
            ];
            // Station label priority: a fixed label when several stations run, the running
            // station's id when one runs, else the station carried by the exception, else a
            // fallback when that is blank.
            report = CreateReport(
                task!,
                runningStations.Length > 1
                    ? "多个地面站已识别"
                    : stationResult?.IsRunning ?? false
                        ? stationResult.StationId
                    : string.IsNullOrWhiteSpace(exception.Station)
                        ? "未识别"
                        : exception.Station,
                "",
                items,
                "incomplete",
                exception.FailureCode,
                exception.MissionCandidates);
        }
        catch (Exception exception)
        {
            // Its summary (0 pass, 1 error, 0 warning, 0 incomplete, 1 total) matches the single
            // error item, and bridge.error becomes the report's failure code.
            report = new DesktopCheckReport(
                "veltadex.desktop-check-report.v1",
                "failed",
                "bridge.error",
                "检查未完成",
                "检查组件未能完成本次任务。",
                "当前题目",
                "",
                "未识别",
                "",
                DateTimeOffset.Now,
                new DesktopCheckSummary(0, 1, 0, 0, 1),
                [
                    new DesktopCheckItem(
                        "bridge.error",
                        "检查组件",
                        "可正常读取并完成检查",
                        exception.Message,
                        "error",
                        "请关闭报告后重试；若持续出现，请重新安装桌面程序。",
                        "检查组件",
                        "组件异常",
                        "待确认或数据异常",
                        "其他",
                        false)
                ]);
        }

        IReadOnlyList<string> detectedSources;
        if (fixtureMode)
        {
            detectedSources = [];
        }
        else
        {
            // Station and source come from detection or the mission first, then from the read
            // failure. A broad search is requested when the source was ambiguous or several
            // stations run.
            var station = stationResult?.StationId ?? missionError?.Station ?? "";
            var source = mission?.Source ?? missionError?.MissionSource;
            detectedSources = DiagnosticSourceScanner.FindSources(
                station,
                source,
                report.FailureCode == "ambiguous_source" || runningStations.Length > 1);
        }
        DiagnosticScanResult sourceScan;
        if (fixtureMode)
        {
            sourceScan = new DiagnosticScanResult("fixture", []);
        }
        else
        {
            try
            {
                // A scan error does not abort the run; it is recorded as scan_failed with no
                // sources, so the report is still written.
                sourceScan = await DiagnosticSourceScanner.ScanAsync(detectedSources);
            }
            catch
            {
                sourceScan = new DiagnosticScanResult("scan_failed", []);
            }
        }
        // The builder's failure code and check counts are replaced by the report's, so the
        // diagnostic and the report agree.
        var diagnostic = DiagnosticReportBuilder.Build(
            stationResult,
            task,
            mission,
            items,
            missionError,
            sourceScan,
            stationCandidates) with
        {
            FailureCode = report.FailureCode,
            Check = new DiagnosticCheckInfo(
                report.Status,
                report.Summary.Pass,
                report.Summary.Error,
                report.Summary.Warning,
                report.Summary.Incomplete,
                report.Summary.Total)
        };
        // Detected is true whenever any station runs, even when several do and none was chosen. It
        // is always false in fixture mode.
        diagnostic = diagnostic with
        {
            Station = diagnostic.Station with
            {
                Detected = !fixtureMode && runningStations.Length > 0
            }
        };
        // A count from the builder wins. Otherwise the report's candidate count is used, but zero
        // candidates stay null instead of becoming 0.
        diagnostic = diagnostic with
        {
            Mission = diagnostic.Mission with
            {
                CandidateTaskCount = diagnostic.Mission.CandidateTaskCount ??
                                     (report.MissionCandidates.Count > 0 ? report.MissionCandidates.Count : null)
            }
        };
        // StationDetected is null in fixture mode, so readers can tell "not checked" from "none
        // found".
        report = report with
        {
            Diagnostic = diagnostic,
            StationDetected = fixtureMode ? null : runningStations.Length > 0,
            StationReasonCode = fixtureMode
                ? "fixture"
                : runningStations.Length <= 1
                    ? stationResult?.ReasonCode ?? "station_not_running"
                    : "multiple_stations_running",
            StationMetadataReasonCode = stationResult?.MetadataReasonCode ?? ""
        };

        var fullResultPath = Path.GetFullPath(resultPath);
        Directory.CreateDirectory(Path.GetDirectoryName(fullResultPath)!);
        // Writing to a sibling .tmp file and then moving it means the result path holds either the
        // previous file or the complete new one, never a partial write.
        var temporaryPath = fullResultPath + ".tmp";
        await File.WriteAllTextAsync(temporaryPath, JsonSerializer.Serialize(report, JsonOptions));
        File.Move(temporaryPath, fullResultPath, overwrite: true);
        // The full path goes to standard output so the caller can find the report.
        Console.WriteLine(fullResultPath);
        return 0;
    }

    /// <summary>
    /// Each item is mapped to a lowercase status string, and any unlisted CheckStatus becomes
    /// "error". The summary counts those strings, so with only the four strings possible, Total
    /// equals the sum of the four counts.
    /// </summary>
    private static DesktopCheckReport CreateReport(
        SelfCheckTask task,
        string station,
        string missionName,
        IReadOnlyList<CheckItem> items,
        string? forcedStatus,
        string failureCode = "",
        IReadOnlyList<MissionCandidate>? missionCandidates = null)
    {
        var reportItems = items.Select(
            item =>
            {
                var status = item.Status switch
                {
                    CheckStatus.Pass => "pass",
                    CheckStatus.Warning => "warning",
                    CheckStatus.Incomplete => "incomplete",
                    _ => "error"
                };
                return new DesktopCheckItem(
                    item.Key,
                    item.Label,
                    item.Expected,
                    item.Actual,
                    status,
                    item.Suggestion,
                    item.Position,
                    item.Difference,
                    item.MajorCategory,
                    item.ErrorCategory,
                    item.AutoClassified)
                {
                    FailureCode = item.FailureCode
                };
            })
            .ToList();
        var summary = new DesktopCheckSummary(
            reportItems.Count(item => item.Status == "pass"),
            reportItems.Count(item => item.Status == "error"),
            reportItems.Count(item => item.Status == "warning"),
            reportItems.Count(item => item.Status == "incomplete"),
            reportItems.Count);
        // A forced status skips the item-based rule; for example, an incomplete mission with all
        // items passing still reports "incomplete".
        var status = forcedStatus ?? OverallStatus(reportItems);
        return new DesktopCheckReport(
            "veltadex.desktop-check-report.v1",
            status,
            failureCode,
            CheckEngine.Headline(items),
            StatusMessage(status, reportItems),
            string.IsNullOrWhiteSpace(task.Title) ? "预规划题目" : task.Title,
            task.QuestionText,
            station,
            missionName,
            DateTimeOffset.Now,
            summary,
            reportItems)
        {
            MissionCandidates = missionCandidates ?? Array.Empty<MissionCandidate>()
        };
    }

    /// <summary>
    /// Precedence is incomplete, then failed, then unconfirmed, then pass, and an empty list counts
    /// as incomplete. For example, items pass, warning and error give "failed".
    /// </summary>
    private static string OverallStatus(IReadOnlyCollection<DesktopCheckItem> items)
    {
        if (items.Count == 0 || items.Any(item => item.Status == "incomplete"))
        {
            return "incomplete";
        }

        return items.Any(item => item.Status == "error")
            ? "failed"
            : items.Any(item => item.Status == "warning")
                ? "unconfirmed"
                : "pass";
    }

    /// <summary>
    /// An incomplete mission.read item with a non-blank Actual value replaces the generic message
    /// for every status. Both key and status match ignoring case.
    /// </summary>
    private static string StatusMessage(string status, IReadOnlyCollection<DesktopCheckItem> items)
    {
        var incompleteMission = items.FirstOrDefault(
            item => string.Equals(item.Key, "mission.read", StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(item.Status, "incomplete", StringComparison.OrdinalIgnoreCase));
        if (incompleteMission is not null && !string.IsNullOrWhiteSpace(incompleteMission.Actual))
        {
            return incompleteMission.Actual;
        }

        return status switch
        {
            "pass" => "当前已读取的任务设置符合本题要求。",
            "failed" => "检查发现需要修改的项目，请按报告逐项调整。",
            "unconfirmed" => "检查已完成，仍有项目需要人工确认。",
            _ => "未读取到完整任务数据，本次结果不作为通过判定。"
        };
    }

    /// <summary>
    /// Only true JSON booleans count, so the string "true" or the number 1 leaves the mission
    /// complete. Any one of the four flags marks it incomplete.
    /// </summary>
    private static bool IsMissionIncomplete(MissionSnapshot mission)
    {
        if (mission.Values.TryGetValue("incomplete", out var incomplete) &&
            incomplete.ValueKind == JsonValueKind.True)
        {
            return true;
        }

        return (mission.Values.TryGetValue("ocrIncomplete", out var ocrIncomplete) &&
                ocrIncomplete.ValueKind == JsonValueKind.True) ||
               (mission.Values.TryGetValue("ocrComplete", out var ocrComplete) &&
                ocrComplete.ValueKind == JsonValueKind.False) ||
               (mission.Values.TryGetValue("readComplete", out var readComplete) &&
                readComplete.ValueKind == JsonValueKind.False);
    }

    /// <summary>
    /// A fixture with "ok": false throws the same MissionReadException type the reader service
    /// throws, so both go through the same catch in RunAsync. Missing or null fields fall back to
    /// defaults.
    /// </summary>
    private static async Task<MissionSnapshot> ReadMissionFixtureAsync(string path)
    {
        using var document = JsonDocument.Parse(await File.ReadAllTextAsync(path));
        var root = document.RootElement;
        if (root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.False)
        {
            var code = root.TryGetProperty("errorCode", out var errorCode)
                ? errorCode.GetString() ?? "read_failed"
                : "read_failed";
            var error = root.TryGetProperty("error", out var message)
                ? message.GetString() ?? "Unknown reader failure"
                : "Unknown reader failure";
            var failedStation = root.TryGetProperty("station", out var failedStationElement)
                ? failedStationElement.GetString() ?? ""
                : "";
            throw new MissionReadException(error, error, code)
            {
                Station = failedStation,
                MissionCandidates = ReadMissionCandidates(root)
            };
        }

        // Values are extracted by the same helper the reader service exposes, so checks see the
        // same shape either way.
        var values = MissionReadService.MissionValues(root);

        return new MissionSnapshot
        {
            Source = root.TryGetProperty("source", out var source)
                ? source.GetString() ?? "fixture"
                : "fixture",
            SourceType = root.TryGetProperty("sourceType", out var sourceType)
                ? sourceType.GetString() ?? ""
                : "",
            SourceTable = root.TryGetProperty("sourceTable", out var sourceTable)
                ? sourceTable.GetString() ?? ""
                : "",
            SourceJsonField = root.TryGetProperty("sourceJsonColumn", out var sourceJsonColumn)
                ? sourceJsonColumn.GetString() ?? ""
                : "",
            StructureFingerprint = root.TryGetProperty("structureFingerprint", out var structureFingerprint)
                ? structureFingerprint.GetString() ?? ""
                : "",
            CandidateTaskCount = ReadNullableInt(root, "candidateTaskCount"),
            ReadableTaskCount = ReadNullableInt(root, "readableTaskCount"),
            Station = root.TryGetProperty("station", out var station)
                ? station.GetString() ?? "WKDES"
                : "WKDES",
            StationVersion = root.TryGetProperty("stationVersion", out var stationVersion)
                ? stationVersion.GetString() ?? ""
                : "",
            MissionName = root.TryGetProperty("missionName", out var missionName)
                ? missionName.GetString() ?? "测试任务"
                : "测试任务",
            Values = values
        };
    }

    /// <summary>
    /// Returns null when the property is missing, is not a number, or does not fit an int, as with
    /// 3.5 or 3000000000.
    /// </summary>
    private static int? ReadNullableInt(JsonElement root, string propertyName)
    {
        return root.TryGetProperty(propertyName, out var value) &&
               value.ValueKind == JsonValueKind.Number &&
               value.TryGetInt32(out var number)
            ? number
            : null;
    }

    /// <summary>
    /// Candidates without a non-blank selectionToken are dropped. A missing or non-integer
    /// missionRecordId becomes 0.
    /// </summary>
    private static IReadOnlyList<MissionCandidate> ReadMissionCandidates(JsonElement root)
    {
        return root.TryGetProperty("missionCandidates", out var candidate) &&
               candidate.ValueKind == JsonValueKind.Array
            ? candidate.EnumerateArray()
                .Where(item =>
                    item.ValueKind == JsonValueKind.Object &&
                    item.TryGetProperty("selectionToken", out var token) &&
                    !string.IsNullOrWhiteSpace(token.GetString()))
                .Select(item => new MissionCandidate(
                    item.TryGetProperty("missionRecordId", out var id) && id.TryGetInt32(out var value)
                        ? value
                        : 0,
                    item.TryGetProperty("missionName", out var name)
                        ? name.GetString() ?? "未命名任务"
                        : "未命名任务",
                    item.GetProperty("selectionToken").GetString()))
                .ToArray()
            : Array.Empty<MissionCandidate>();
    }

    /// <summary>
    /// Keys are case-insensitive, and a repeated key keeps its last value. Tokens not starting with
    /// "--" are skipped, and the token after a flag is taken as its value even if it starts with
    /// "--". The loop stops before the final token, so a trailing flag with no value is dropped:
    /// ["--task","a.json","--result"] yields only task=a.json.
    /// </summary>
    private static Dictionary<string, string> ParseArguments(string[] args)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < args.Length - 1; index++)
        {
            if (args[index].StartsWith("--", StringComparison.Ordinal))
            {
                values[args[index][2..]] = args[++index];
            }
        }

        return values;
    }
}

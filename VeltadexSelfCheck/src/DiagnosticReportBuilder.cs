/*
 * Assembles a diagnostic report from ground-station detection, the task, the mission snapshot, the
 * check results, any read failure and an optional source scan, then saves it as indented JSON.
 * Build fills each mission field in a fixed order of preference: the mission snapshot first, then
 * the failure, then one source chosen from the scan. Write refuses risky targets, serializes the
 * report to a node tree, and replaces user-profile paths in every string value. It then writes a
 * temporary file and moves it into place. RedactPath is used both to match scan sources and to
 * write the reported source path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Veltadex.SelfCheck;

public static class DiagnosticReportBuilder
{
    /// <summary>
    /// Matches a whole backslash path of the form drive:\Users\name and captures the remainder, so
    /// D:\Users\name\a.db becomes %USERPROFILE%\a.db.
    /// </summary>
    private static readonly Regex WindowsUserPath = new(
        @"^[A-Za-z]:\\Users\\[^\\]+(?<rest>\\.*)?$",
        RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// Finds drive:\Users\name prefixes inside free text, with either slash. The name part stops at
    /// a separator, newline, quote or angle bracket, so only the prefix is replaced and the rest of
    /// the path stays.
    /// </summary>
    private static readonly Regex EmbeddedUserPath = new(
        @"[A-Za-z]:[\\/]Users[\\/][^\\/\r\n""<>]+",
        RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase);

    public static DiagnosticReportDocument Build(
        GroundStationDetectionResult detection,
        SelfCheckTask? task,
        MissionSnapshot? mission,
        IEnumerable<CheckItem> items,
        MissionReadException? failure,
        DiagnosticScanResult? scan = null,
        IReadOnlyList<GroundStationDetectionResult>? stationCandidates = null)
    {
        // A null sequence becomes an empty list. It is built as a list once because it is
        // enumerated again below and several times in BuildCheckInfo.
        var checks = items?.ToList() ?? [];
        // The exception's code wins; otherwise the first non-blank code among the items is used;
        // otherwise the result is "".
        var failureCode = failure?.FailureCode
            ?? checks.Select(item => item.FailureCode).FirstOrDefault(code => !string.IsNullOrWhiteSpace(code))
            ?? "";
        var station = detection?.StationId ?? failure?.Station ?? "";
        // A missing task gives task_not_received even when a mission exists. A mission read gives
        // mission_read even if a failure code is present.
        var scenario = task is null
            ? "task_not_received"
            : mission is not null
                ? "mission_read"
                : string.IsNullOrWhiteSpace(failureCode)
                    ? "not_attempted"
                    : "mission_read_failed";
        IReadOnlyList<DiagnosticSourceInfo> sources = scan?.Sources ?? [];
        var missionSource = !string.IsNullOrWhiteSpace(mission?.Source) ? mission.Source : failure?.MissionSource;
        var existingSources = sources.Where(source => source.Exists).ToArray();
        // The mission source is compared in its redacted form, so a match needs SourcePath stored
        // the same way. Otherwise the single existing source is used, or the only source when
        // exactly one was scanned. With two sources of which only one exists, that one is chosen.
        var selectedSource = sources.FirstOrDefault(source =>
                string.Equals(source.SourcePath, RedactPath(missionSource), StringComparison.OrdinalIgnoreCase))
            ?? (existingSources.Length == 1
                ? existingSources[0]
                : sources.Count == 1
                    ? sources[0]
                    : null);
        // Sorting before Distinct keeps the first of each case-insensitive duplicate in a stable
        // order, and the list is capped at 120 names. The computed fingerprint depends on this
        // order.
        var fieldNames = (selectedSource?.Tables.SelectMany(table => table.FieldNames) ?? [])
            .Where(key => !string.IsNullOrWhiteSpace(key))
            .OrderBy(key => key, StringComparer.OrdinalIgnoreCase)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(120)
            .ToArray();
        var sourceType = !string.IsNullOrWhiteSpace(mission?.SourceType)
            ? mission.SourceType
            : selectedSource?.SourceType ?? InferSourceType(mission?.Source ?? failure?.MissionSource);
        var sourceTable = !string.IsNullOrWhiteSpace(mission?.SourceTable)
            ? mission.SourceTable
            : selectedSource?.TableName ?? "";
        var sourceField = !string.IsNullOrWhiteSpace(mission?.SourceJsonField)
            ? mission.SourceJsonField
            : selectedSource?.JsonField ?? "";
        // Unlike the fields above, the selected source's fingerprint takes precedence over the
        // mission's. A new fingerprint is computed only when both are blank.
        var fingerprint = !string.IsNullOrWhiteSpace(selectedSource?.StructureFingerprint)
            ? selectedSource.StructureFingerprint
            : !string.IsNullOrWhiteSpace(mission?.StructureFingerprint)
                ? mission.StructureFingerprint
                : CreateStructureFingerprint(sourceType, sourceTable, sourceField, fieldNames);

        // The schema string here is what Write checks before overwriting an existing file. The
        // ambiguity flag is true for an ambiguous_source code or when more than one scanned source
        // exists. It is false when the scan finished as scanned or no_candidate_sources, and null
        // otherwise.
        return new DiagnosticReportDocument(
            "veltadex.self-check-diagnostic.v1",
            Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "unknown",
            DateTimeOffset.UtcNow,
            true,
            scenario,
            BuildStationInfo(detection ?? GroundStationDetectionResult.NotRunning(station)),
            new DiagnosticMissionInfo(
                scenario,
                failureCode,
                RedactPath(!string.IsNullOrWhiteSpace(mission?.Source)
                    ? mission.Source
                    : !string.IsNullOrWhiteSpace(failure?.MissionSource)
                        ? failure.MissionSource
                        : selectedSource?.SourcePath),
                sourceType,
                sourceTable,
                sourceField,
                fingerprint,
                fieldNames,
                mission?.CandidateTaskCount ?? selectedSource?.CandidateTaskCount,
                mission?.ReadableTaskCount,
                failureCode == "ambiguous_source" || existingSources.Length > 1 ? true
                    : scan?.Status is "scanned" or "no_candidate_sources" ? false
                    : null),
            BuildCheckInfo(checks))
        {
            // A null candidate list yields an empty array, not null, in the report.
            FailureCode = failureCode,
            ScanStatus = scan?.Status ?? "not_attempted",
            Sources = sources,
            StationCandidates = (stationCandidates ?? Array.Empty<GroundStationDetectionResult>()).Select(BuildStationInfo).ToArray()
        };
    }

    public static void Write(DiagnosticReportDocument report, string path, IEnumerable<string>? protectedSourcePaths = null)
    {
        // The path is made absolute so that the comparisons with protected sources and the
        // existing-file checks all use the same form.
        var fullPath = Path.GetFullPath(path);
        if (!string.Equals(Path.GetExtension(fullPath), ".json", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("诊断报告只能保存为 .json 文件。请另选文件名，不要选择地面站任务文件。");
        }

        // Each protected path is also made absolute and compared case-insensitively, so a relative
        // or differently cased path to the same file is still refused.
        if ((protectedSourcePaths ?? Array.Empty<string>()).Any(source =>
                string.Equals(Path.GetFullPath(source), fullPath, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException("不能覆盖地面站保存文件。请将诊断报告保存到其他位置。");
        }

        // An existing file is replaced only when it is not a link and its root holds a schema
        // property equal to this report's schema.
        if (File.Exists(fullPath))
        {
            if ((File.GetAttributes(fullPath) & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidOperationException("不能覆盖链接文件。请另选诊断报告保存位置。");
            }

            try
            {
                // The file must parse as JSON. Content that is not JSON is turned into the same
                // refusal as a schema mismatch.
                using var document = JsonDocument.Parse(File.ReadAllText(fullPath));
                if (!document.RootElement.TryGetProperty("schema", out var schema) ||
                    schema.GetString() != report.Schema)
                {
                    throw new InvalidOperationException("不能覆盖非诊断报告文件。请另选文件名。");
                }
            }
            catch (JsonException)
            {
                throw new InvalidOperationException("不能覆盖非诊断报告文件。请另选文件名。");
            }
        }

        // GetDirectoryName returns null for a root path, which is rejected here.
        var directory = Path.GetDirectoryName(fullPath);
        if (string.IsNullOrWhiteSpace(directory))
        {
            throw new InvalidOperationException("诊断报告保存目录无效。");
        }

        Directory.CreateDirectory(directory);
        // The temporary file sits beside the target with a unique name, so the later Move replaces
        // the target in one step.
        var temporaryPath = fullPath + $".{Guid.NewGuid():N}.tmp";
        // Web defaults produce camelCase property names, which is why the root property checked
        // above is named schema.
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true };
        var node = JsonSerializer.SerializeToNode(report, options)!;
        // Redaction runs on the serialized tree, so string values nested anywhere in the report
        // are covered.
        SanitizeStrings(node);
        try
        {
            File.WriteAllText(temporaryPath, node.ToJsonString(options), new UTF8Encoding(false));
            File.Move(temporaryPath, fullPath, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists. This cleanup only acts
            // when the write or the move threw.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    /// <summary>
    /// Every non-blank result uses backslashes, even when nothing is replaced. Blank input returns
    /// "".
    /// </summary>
    public static string RedactPath(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "";
        }

        var normalized = value.Replace('/', '\\');
        // The trailing backslash is trimmed so the prefix check appends exactly one.
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).TrimEnd('\\');
        if (string.Equals(normalized, userProfile, StringComparison.OrdinalIgnoreCase))
        {
            return "%USERPROFILE%";
        }

        if (!string.IsNullOrWhiteSpace(userProfile) &&
            normalized.StartsWith(userProfile + "\\", StringComparison.OrdinalIgnoreCase))
        {
            // With profile C:\Users\name, the input C:/Users/name/Docs/a.mis becomes
            // %USERPROFILE%\Docs\a.mis.
            return "%USERPROFILE%\\" + normalized[(userProfile.Length + 1)..];
        }

        // This catches paths under another user's folder or on another drive that the current
        // profile check missed.
        var match = WindowsUserPath.Match(normalized);
        return match.Success ? "%USERPROFILE%" + match.Groups["rest"].Value : normalized;
    }

    private static void SanitizeStrings(JsonNode node)
    {
        if (node is JsonObject obj)
        {
            // The keys are copied first because assigning obj[key] during enumeration would change
            // the collection being iterated.
            foreach (var key in obj.Select(property => property.Key).ToArray())
            {
                // Only string values are rewritten. Numbers and booleans are left alone, and null
                // entries are skipped because the pattern fails.
                if (obj[key] is JsonValue value && value.TryGetValue<string>(out var text))
                {
                    obj[key] = RedactText(text);
                }
                else if (obj[key] is { } child)
                {
                    SanitizeStrings(child);
                }
            }
        }
        else if (node is JsonArray array)
        {
            for (var index = 0; index < array.Count; index++)
            {
                if (array[index] is JsonValue value && value.TryGetValue<string>(out var text))
                {
                    array[index] = RedactText(text);
                }
                else if (array[index] is { } child)
                {
                    SanitizeStrings(child);
                }
            }
        }
    }

    /// <summary>
    /// The current profile is replaced anywhere in the text first. The regex then catches other
    /// drive:\Users\name prefixes. The inserted %USERPROFILE% contains no drive letter, so the
    /// second pass leaves it alone.
    /// </summary>
    private static string RedactText(string text)
    {
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).TrimEnd('\\');
        if (!string.IsNullOrWhiteSpace(userProfile))
        {
            text = text.Replace(userProfile, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);
        }

        return EmbeddedUserPath.Replace(text, "%USERPROFILE%");
    }

    /// <summary>
    /// Only the executable's file name is kept; its directory is dropped.
    /// </summary>
    private static DiagnosticStationInfo BuildStationInfo(GroundStationDetectionResult detection)
    {
        return new DiagnosticStationInfo(
            detection.IsRunning,
            detection.StationId,
            detection.DisplayName,
            detection.ProcessName,
            GetFileName(detection.ExecutablePath),
            detection.ReasonCode,
            detection.SupportLevel,
            new DiagnosticVersionInfo(
                detection.Version.FileVersion,
                detection.Version.ProductVersion,
                detection.Version.DetectionSource,
                detection.Version.IsVerified,
                detection.Version.DisplayText))
        {
            MetadataReasonCode = detection.MetadataReasonCode
        };
    }

    /// <summary>
    /// The status takes the worst case present. For example, one Error plus one Warning gives
    /// failed. Items whose status is none of the four listed count toward the total only.
    /// </summary>
    private static DiagnosticCheckInfo BuildCheckInfo(IReadOnlyCollection<CheckItem> items)
    {
        return new DiagnosticCheckInfo(
            items.Count == 0 ? "not_run"
            : items.Any(item => item.Status == CheckStatus.Error) ? "failed"
            : items.Any(item => item.Status == CheckStatus.Incomplete) ? "incomplete"
            : items.Any(item => item.Status == CheckStatus.Warning) ? "unconfirmed"
            : "pass",
            items.Count(item => item.Status == CheckStatus.Pass),
            items.Count(item => item.Status == CheckStatus.Error),
            items.Count(item => item.Status == CheckStatus.Warning),
            items.Count(item => item.Status == CheckStatus.Incomplete),
            items.Count);
    }

    /// <summary>
    /// The extension is compared case-insensitively. A missing or unknown extension gives "file".
    /// </summary>
    internal static string InferSourceType(string? source)
    {
        if (string.IsNullOrWhiteSpace(source))
        {
            return "";
        }

        return Path.GetExtension(source).ToLowerInvariant() switch
        {
            ".db" or ".sqlite" or ".sqlite3" => "sqlite",
            ".mis" => "mis",
            ".xlink" => "xlink",
            _ => "file"
        };
    }

    /// <summary>
    /// Returns "" when no table, field or field names exist, so a source type alone gives no
    /// fingerprint. Otherwise the parts are joined, as in sqlite|missions|data|a|b. The SHA-256 of
    /// that text is hex-encoded in lowercase, and its first 16 characters are kept.
    /// </summary>
    private static string CreateStructureFingerprint(
        string sourceType,
        string tableName,
        string jsonField,
        IReadOnlyList<string> fieldNames)
    {
        if (string.IsNullOrWhiteSpace(tableName) &&
            string.IsNullOrWhiteSpace(jsonField) &&
            fieldNames.Count == 0)
        {
            return "";
        }

        var material = string.Join("|", new[] { sourceType, tableName, jsonField }.Concat(fieldNames));
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(material))).ToLowerInvariant()[..16];
    }

    private static string GetFileName(string? path) => string.IsNullOrWhiteSpace(path) ? "" : Path.GetFileName(path);
}

/// <summary>
/// Pairs a table name with its list of field names.
/// </summary>
public sealed record DiagnosticTableInfo(string Name, IReadOnlyList<string> FieldNames);

/*
 * Assembles a self-check diagnostic report from station detection, task, mission, check-item,
 * failure and source-scan inputs, then saves it as redacted JSON. Build resolves a failure code, a
 * task status and one "selected" scanned source. It fills each mission field from the mission
 * first, then from that source, then from derived values. Write checks the target path, serializes
 * the report to a JSON node tree, passes every string through user-profile redaction and replaces
 * the file through a temporary sibling.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Veltadex.SelfCheck;

public static class DiagnosticReportBuilder
{
    /// <summary>
    /// Matches a whole path of the form drive:\Users\name with an optional tail; the rest group
    /// keeps everything after the user name, e.g. C:\Users\someone\x.db leaves \x.db.
    /// </summary>
    private static readonly Regex WindowsUserPath = new(
        @"^[A-Za-z]:\\Users\\[^\\]+(?<rest>\\.*)?$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Compiled
    );

    /// <summary>
    /// Finds drive:\Users\name or drive:/Users/name anywhere in free text; the name stops at a
    /// slash, line break, quote or angle bracket, so the remainder of a path survives.
    /// </summary>
    private static readonly Regex EmbeddedUserPath = new(
        @"[A-Za-z]:[\\/]Users[\\/][^\\/\r\n""<>]+",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Compiled
    );

    /// <summary>
    /// Every argument may be null; missing pieces become empty strings, "not_attempted" or null
    /// counts instead of throwing.
    /// </summary>
    public static DiagnosticReportDocument Build(
        GroundStationDetectionResult detection,
        SelfCheckTask task,
        MissionSnapshot mission,
        IEnumerable<CheckItem> items,
        MissionReadException failure,
        DiagnosticScanResult scan = null,
        IReadOnlyList<GroundStationDetectionResult> stationCandidates = null
    )
    {
        var checkItems = (items ?? []).ToList();
        // The exception's code wins; otherwise the first non-blank code among the check items is
        // used, else "".
        var failureCode =
            failure?.FailureCode
            ?? checkItems.Select(item => item.FailureCode).FirstOrDefault(code => !string.IsNullOrWhiteSpace(code))
            ?? "";
        var stationId = detection?.StationId ?? failure?.Station ?? "";
        // Precedence: a missing task beats everything, then a read mission, then whether any
        // failure code exists; e.g. a task, no mission and code "x" give "mission_read_failed".
        var taskStatus = task == null ? "task_not_received"
            : mission != null ? "mission_read"
            : string.IsNullOrWhiteSpace(failureCode) ? "not_attempted" : "mission_read_failed";

        var sources = scan?.Sources ?? [];
        var missionSource = !string.IsNullOrWhiteSpace(mission?.Source) ? mission.Source : failure?.MissionSource;
        var parsedSources = sources.Where(source => source.Exists).ToArray();
        // Sources are matched against the redacted mission path, ignoring case; without a match a
        // source is picked only when unambiguous: the single existing one, else the single scanned
        // one.
        var selectedSource = sources.FirstOrDefault(source => string.Equals(
            source.SourcePath,
            RedactPath(missionSource),
            StringComparison.OrdinalIgnoreCase
        )) ?? (parsedSources.Length == 1 ? parsedSources[0] : sources.Count == 1 ? sources[0] : null);
        var availableFieldNames = selectedSource?.Tables.SelectMany(table => table.FieldNames) ?? [];
        // Names are sorted, de-duplicated and only then cut to the first 120.
        var redactedFieldNames = availableFieldNames
            .Where(key => !string.IsNullOrWhiteSpace(key))
            .OrderBy(key => key, StringComparer.OrdinalIgnoreCase)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(120)
            .ToArray();
        // Type, table and JSON field each prefer the mission's non-blank value, then the selected
        // source's; the type finally falls back to the file extension.
        var sourceType = !string.IsNullOrWhiteSpace(mission?.SourceType)
            ? mission.SourceType
            : selectedSource?.SourceType ?? InferSourceType(mission?.Source ?? failure?.MissionSource);
        var sourceTable = !string.IsNullOrWhiteSpace(mission?.SourceTable)
            ? mission.SourceTable
            : selectedSource?.TableName ?? "";
        var jsonField = !string.IsNullOrWhiteSpace(mission?.SourceJsonField)
            ? mission.SourceJsonField
            : selectedSource?.JsonField ?? "";
        // The order is reversed here: the source's fingerprint beats the mission's, and a hash is
        // computed only when both are blank.
        var fingerprint = !string.IsNullOrWhiteSpace(selectedSource?.StructureFingerprint)
            ? selectedSource.StructureFingerprint
            : !string.IsNullOrWhiteSpace(mission?.StructureFingerprint)
                ? mission.StructureFingerprint
                : CreateStructureFingerprint(sourceType, sourceTable, jsonField, redactedFieldNames);
        // Falls back to "unknown" when the entry assembly or its version is unavailable.
        var version = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "unknown";
        // The ambiguity flag is true for "ambiguous_source" or more than one existing source,
        // false only after a scan with status "scanned" or "no_candidate_sources", and null
        // otherwise.
        return new DiagnosticReportDocument(
            "veltadex.self-check-diagnostic.v1",
            version,
            DateTimeOffset.UtcNow,
            true,
            taskStatus,
            BuildStationInfo(detection ?? GroundStationDetectionResult.NotRunning(stationId)),
            new DiagnosticMissionInfo(
                taskStatus,
                failureCode,
                RedactPath(!string.IsNullOrWhiteSpace(mission?.Source) ? mission.Source : !string.IsNullOrWhiteSpace(failure?.MissionSource) ? failure.MissionSource : selectedSource?.SourcePath),
                sourceType,
                sourceTable,
                jsonField,
                fingerprint,
                redactedFieldNames,
                mission?.CandidateTaskCount ?? selectedSource?.CandidateTaskCount,
                mission?.ReadableTaskCount,
                failureCode == "ambiguous_source" || parsedSources.Length > 1 ? true
                    : scan?.Status is "scanned" or "no_candidate_sources" ? false : null
            ),
            BuildCheckInfo(checkItems)
        )
        {
            FailureCode = failureCode,
            ScanStatus = scan?.Status ?? "not_attempted",
            Sources = sources,
            StationCandidates = (stationCandidates ?? []).Select(BuildStationInfo).ToArray(),
        };
    }

    /// <summary>
    /// Checks run before anything is written: extension, protected paths, then the existing target;
    /// each refusal is an InvalidOperationException carrying a user-facing message.
    /// </summary>
    public static void Write(DiagnosticReportDocument report, string path, IEnumerable<string> protectedSourcePaths = null)
    {
        var fullPath = Path.GetFullPath(path);
        if (!string.Equals(Path.GetExtension(fullPath), ".json", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("诊断报告只能保存为 .json 文件。请另选文件名，不要选择地面站任务文件。");
        }
        // Both sides are compared as full paths, ignoring case, so relative or differently cased
        // spellings of a ground-station file are still refused.
        if ((protectedSourcePaths ?? []).Any(source => string.Equals(Path.GetFullPath(source), fullPath, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException("不能覆盖地面站保存文件。请将诊断报告保存到其他位置。");
        }
        if (File.Exists(fullPath))
        {
            // Symbolic links and other reparse points are refused rather than overwritten.
            if ((File.GetAttributes(fullPath) & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidOperationException("不能覆盖链接文件。请另选诊断报告保存位置。");
            }

            try
            {
                // An existing file is replaced only if it parses as JSON and its "schema" property
                // equals the report's schema; a parse failure gets the same refusal.
                using var existingDocument = JsonDocument.Parse(File.ReadAllText(fullPath));
                if (!existingDocument.RootElement.TryGetProperty("schema", out var schema)
                    || schema.GetString() != report.Schema)
                {
                    throw new InvalidOperationException("不能覆盖非诊断报告文件。请另选文件名。");
                }
            }
            catch (JsonException)
            {
                throw new InvalidOperationException("不能覆盖非诊断报告文件。请另选文件名。");
            }
        }
        var directory = Path.GetDirectoryName(fullPath);
        if (string.IsNullOrWhiteSpace(directory))
        {
            throw new InvalidOperationException("诊断报告保存目录无效。");
        }
        Directory.CreateDirectory(directory);
        // The temp file sits beside the target, so the move stays within one directory; the
        // finally block removes it if writing or moving failed, and after a successful move it no
        // longer exists.
        var tempPath = fullPath + $".{Guid.NewGuid():N}.tmp";
        // Web defaults give camelCase names, which is why the report's Schema is written, and read
        // back above, as "schema".
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            WriteIndented = true,
        };
        var node = JsonSerializer.SerializeToNode(report, options);
        // Redaction runs on the serialized tree, so every string value, including nested sources
        // and field names, is covered; property names are left unchanged.
        SanitizeStrings(node);
        try
        {
            File.WriteAllText(tempPath, node.ToJsonString(options), new UTF8Encoding(false));
            File.Move(tempPath, fullPath, overwrite: true);
        }
        finally
        {
            if (File.Exists(tempPath))
            {
                File.Delete(tempPath);
            }
        }
    }

    /// <summary>
    /// Slashes become backslashes first, even when nothing matches. With profile C:\Users\someone,
    /// "c:/users/someone/a.db" gives "%USERPROFILE%\a.db", and "D:\Users\other\x" gives
    /// "%USERPROFILE%\x" through the regex.
    /// </summary>
    public static string RedactPath(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "";
        }
        var normalized = value.Replace('/', '\\');
        // The trailing backslash is trimmed so the prefix test can add exactly one; that stops
        // C:\Users\someoneElse from counting as inside C:\Users\someone.
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).TrimEnd('\\');
        if (string.Equals(normalized, userProfile, StringComparison.OrdinalIgnoreCase))
        {
            return "%USERPROFILE%";
        }
        if (!string.IsNullOrWhiteSpace(userProfile)
            && normalized.StartsWith(userProfile + "\\", StringComparison.OrdinalIgnoreCase))
        {
            return "%USERPROFILE%\\" + normalized[(userProfile.Length + 1)..];
        }

        var match = WindowsUserPath.Match(normalized);
        return match.Success ? "%USERPROFILE%" + match.Groups["rest"].Value : normalized;
    }

    /// <summary>
    /// Replaces string values in place, recursing into objects and arrays; keys are copied to an
    /// array first because assigning obj[key] while enumerating the object would change it during
    /// enumeration.
    /// </summary>
    private static void SanitizeStrings(JsonNode node)
    {
        if (node is JsonObject obj)
        {
            foreach (var key in obj.Select(property => property.Key).ToArray())
            {
                if (obj[key] is JsonValue value && value.TryGetValue<string>(out var text))
                {
                    obj[key] = RedactText(text);
                    continue;
                }
                if (obj[key] is { } child)
                {
                    SanitizeStrings(child);
                }
            }
            return;
        }
        if (node is JsonArray array)
        {
            for (var index = 0; index < array.Count; index++)
            {
                if (array[index] is JsonValue value && value.TryGetValue<string>(out var text))
                {
                    array[index] = RedactText(text);
                    continue;
                }
                if (array[index] is { } child)
                {
                    SanitizeStrings(child);
                }
            }
        }
    }

    /// <summary>
    /// Unlike RedactPath, slashes are not normalized, so the exact profile is replaced only in its
    /// native form; forward-slash spellings and other users' folders fall to the drive:\Users
    /// pattern.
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
    /// Only the executable's file name is kept, so its directory never reaches the report.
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
                detection.Version.DisplayText
            )
        )
        {
            MetadataReasonCode = detection.MetadataReasonCode,
        };
    }

    private static DiagnosticCheckInfo BuildCheckInfo(IReadOnlyCollection<CheckItem> items)
    {
        // Severity order: any Error gives "failed", then Incomplete, then Warning as
        // "unconfirmed"; e.g. one Pass plus one Warning yields "unconfirmed", and no items yields
        // "not_run".
        var overall = items.Count == 0 ? "not_run"
            : items.Any(item => item.Status == CheckStatus.Error) ? "failed"
            : items.Any(item => item.Status == CheckStatus.Incomplete) ? "incomplete"
            : items.Any(item => item.Status == CheckStatus.Warning) ? "unconfirmed"
            : "pass";
        // The total is the full item count, taken separately from the four per-status tallies.
        return new DiagnosticCheckInfo(
            overall,
            items.Count(item => item.Status == CheckStatus.Pass),
            items.Count(item => item.Status == CheckStatus.Error),
            items.Count(item => item.Status == CheckStatus.Warning),
            items.Count(item => item.Status == CheckStatus.Incomplete),
            items.Count
        );
    }

    /// <summary>
    /// The extension is lowercased, so ".DB" also gives "sqlite"; an unknown or missing extension
    /// gives "file", and a blank source gives "".
    /// </summary>
    internal static string InferSourceType(string source)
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
            _ => "file",
        };
    }

    /// <summary>
    /// Returns "" when there is no structure to describe; otherwise it hashes the "|"-joined values
    /// with SHA-256 and keeps the first 16 hex characters in lowercase. Build passes names already
    /// sorted and de-duplicated, so input order does not change the result.
    /// </summary>
    private static string CreateStructureFingerprint(string sourceType, string tableName, string jsonField, IReadOnlyList<string> fieldNames)
    {
        if (string.IsNullOrWhiteSpace(tableName) && string.IsNullOrWhiteSpace(jsonField) && fieldNames.Count == 0)
        {
            return "";
        }
        var source = string.Join("|", new[] { sourceType, tableName, jsonField }.Concat(fieldNames));
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source)))[..16].ToLowerInvariant();
    }

    /// <summary>
    /// Blank paths give "" instead of reaching Path.GetFileName.
    /// </summary>
    private static string GetFileName(string path)
    {
        return string.IsNullOrWhiteSpace(path) ? "" : Path.GetFileName(path);
    }
}

public sealed record DiagnosticTableInfo(string Name, IReadOnlyList<string> FieldNames);

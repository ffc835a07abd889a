/*
 * Turns the mission a running ground station saved into a MissionSnapshot. The station is resolved
 * from the catalog, and the scanner must find exactly one save file beside its executable. Then
 * either every JSON-object row of the scanned mission table is read, or the whole file is parsed
 * as one JSON document. A selection token picks a mission when several are readable: the row's
 * rowid, or "1" for a plain file. Without a token exactly one mission must exist. Failures carry
 * the station, the source and, for selection failures, the candidates, so a caller can let the
 * user choose.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Veltadex.SelfCheck;

/// <summary>
/// Reads the mission a running ground station saved. Every failure is a MissionReadException whose
/// FailureCode says which step stopped the read.
/// </summary>
public sealed class MissionReadService
{
    public async Task<MissionSnapshot> ReadAsync(ExpectedValues? expected, string stationId, string selectionToken)
    {
        // A blank id stops here, before the catalog is consulted; a single space counts as blank.
        if (string.IsNullOrWhiteSpace(stationId))
        {
            throw new MissionReadException("未检测到正在运行的地面站。请先打开地面站并保存航线。", "No running ground station was detected.", "station_not_running");
        }
        // The catalog id, not the given spelling, goes into the snapshot: "wkdes" yields "WKDES"
        // in the reader test.
        var station = GroundStationCatalog.Resolve(stationId);
        if (!station.SavedMissionReaderImplemented)
        {
            throw Failure(station, "", "reader_not_implemented", $"暂不支持读取{station.DisplayName}的已保存航线。", $"No saved mission reader for {station.Id}.");
        }
        // Only the named station's running process is searched. With two files the current route
        // cannot be told apart, so the read stops rather than guessing.
        var sources = DiagnosticSourceScanner.FindSources(station.Id, null, false);
        if (sources.Count != 1)
        {
            throw sources.Count == 0
                ? Failure(station, "", "source_not_found", $"未找到{station.DisplayName}的任务保存文件。请先在地面站保存航线。", "No save file was found beside the station executable.")
                : Failure(station, "", "ambiguous_source", $"找到多个{station.DisplayName}任务保存文件，无法确定当前航线。", $"{sources.Count} save files were found.");
        }
        var source = sources[0];
        DiagnosticSourceInfo scanned;
        var saved = new List<(MissionCandidate Candidate, JsonElement Mission)>();
        try
        {
            scanned = (await DiagnosticSourceScanner.ScanAsync(sources)).Sources[0];
            if (scanned.SourceType == "sqlite")
            {
                // With no mission table found nothing is added, and the read ends with
                // no_saved_mission below.
                if (scanned.TableName is not null && scanned.JsonField is not null)
                {
                    await using var connection = DiagnosticSourceScanner.OpenReadOnly(source);
                    await using var command = connection.CreateCommand();
                    command.CommandText = $"SELECT rowid, {DiagnosticSourceScanner.Quote(scanned.JsonField)} FROM {DiagnosticSourceScanner.Quote(scanned.TableName)} ORDER BY rowid";
                    await using var reader = await command.ExecuteReaderAsync();
                    // NULL rows and text that is not a JSON object are skipped silently, so
                    // ReadableTaskCount can be below CandidateTaskCount.
                    while (await reader.ReadAsync())
                    {
                        // Each row whose JSON column holds an object is one saved mission; its
                        // rowid is the token that selects it.
                        if (!reader.IsDBNull(1) && ParseObject(reader.GetString(1)) is { } mission)
                        {
                            saved.Add((Candidate(reader.GetInt32(0), mission), mission));
                        }
                    }
                }
            }
            else
            {
                // Any other source type must be one JSON object as a whole. The
                // MissionReadException thrown here is not matched by the catch filter below and
                // passes out unchanged.
                var mission = ParseObject(await File.ReadAllTextAsync(source))
                    ?? throw Failure(station, source, "read_failed", "任务保存文件无法识别。", "The save file is not a JSON mission document.");
                saved.Add((Candidate(1, mission), mission));
            }
        }
        catch (Exception exception) when (exception is SqliteException or IOException or UnauthorizedAccessException)
        {
            // Only database, I/O and access errors become read_failed, with the original message
            // kept as the technical text; other exceptions propagate.
            throw Failure(station, source, "read_failed", "任务保存文件无法读取。", exception.Message);
        }

        if (saved.Count == 0)
        {
            throw Failure(station, source, "no_saved_mission", "保存文件中没有可读取的任务。请先在地面站保存航线。", "The save file holds no readable mission.");
        }
        var candidates = saved.Select(item => item.Candidate).ToArray();
        // A blank token keeps every mission, and otherwise tokens are compared exactly as strings.
        // With rowids 1 and 2, "2" picks the second row, while "9" matches none and a blank token
        // leaves two; both of those fail with the candidates handed back.
        var selected = string.IsNullOrWhiteSpace(selectionToken) ? saved : saved.Where(item => item.Candidate.SelectionToken == selectionToken).ToList();
        if (selected.Count != 1)
        {
            throw selected.Count == 0
                ? Failure(station, source, "mission_not_found", "未找到所选任务，请重新选择。", $"No saved mission has the token {selectionToken}.", candidates)
                : Failure(station, source, "multiple_missions", $"地面站保存了 {saved.Count} 个任务，请选择要检查的任务。", $"{saved.Count} saved missions and no selection token.", candidates);
        }

        var (chosen, root) = selected[0];
        // For a plain JSON file the table and field are empty strings and CandidateTaskCount is
        // null, because the scanner sets them only for SQLite.
        return new MissionSnapshot
        {
            Source = source,
            SourceType = scanned.SourceType,
            SourceTable = scanned.TableName ?? "",
            SourceJsonField = scanned.JsonField ?? "",
            SelectionMethod = string.IsNullOrWhiteSpace(selectionToken) ? "single_mission" : "selection_token",
            CandidateTaskCount = scanned.CandidateTaskCount,
            ReadableTaskCount = saved.Count,
            Station = station.Id,
            MissionName = chosen.MissionName,
            Values = MissionValues(root)
        };
    }

    /// <summary>
    /// The snapshot's values of a mission document, as the bridge's fixture mode reads them too.
    /// </summary>
    internal static Dictionary<string, JsonElement> MissionValues(JsonElement root)
    {
        // Keys are case-insensitive. Entries inside "fields" overwrite top-level properties of the
        // same name, so {"alt":1,"fields":{"ALT":2}} yields alt = 2. The values are cloned because
        // the caller's document is disposed when the caller returns.
        var values = root.EnumerateObject()
            .ToDictionary(
                property => property.Name,
                property => property.Value.Clone(),
                StringComparer.OrdinalIgnoreCase);
        // The "fields" object itself also stays as a top-level value, and a "fields" that is not
        // an object is kept only as an ordinary value.
        if (root.TryGetProperty("fields", out var fields) && fields.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in fields.EnumerateObject())
            {
                values[property.Name] = property.Value.Clone();
            }
        }
        return values;
    }

    /// <summary>
    /// The token is the record id in invariant digits, and a missing or non-string missionName gets
    /// a fixed default name.
    /// </summary>
    private static MissionCandidate Candidate(int recordId, JsonElement mission) => new(
        recordId,
        mission.TryGetProperty("missionName", out var name) && name.ValueKind == JsonValueKind.String ? name.GetString()! : "未命名任务",
        recordId.ToString(System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>
    /// Returns a detached copy of the object, or null when the text is not a JSON object.
    /// </summary>
    private static JsonElement? ParseObject(string text)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            // The clone outlives the document, which the using declaration disposes.
            return document.RootElement.ValueKind == JsonValueKind.Object ? document.RootElement.Clone() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Only selection failures pass candidates; all others get an empty list.
    /// </summary>
    private static MissionReadException Failure(GroundStationDefinition station, string source, string code, string userMessage, string technicalMessage,
        IReadOnlyList<MissionCandidate>? candidates = null) =>
        new(userMessage, technicalMessage, code) { Station = station.Id, MissionSource = source, MissionCandidates = candidates ?? [] };
}

/*
 * Finds candidate mission save files and describes how each is built, without writing to them.
 * FindSources gathers an explicit path and, when none is given or widening is asked, every
 * recognised save file below the folders of running stations' executables. ScanAsync then scans
 * each path in order. For an existing SQLite file it lists every table with its columns and takes
 * as the mission table the first one that has a text column holding JSON objects. OpenReadOnly and
 * Quote are also used by the mission reader, which reopens the scanned file to read those rows.
 */
using System.IO;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;

namespace Veltadex.SelfCheck;

/// <summary>
/// Status is "no_candidate_sources" for an empty path list and "scanned" otherwise, with one source
/// per path in the given order.
/// </summary>
public sealed record DiagnosticScanResult(string Status, IReadOnlyList<DiagnosticSourceInfo> Sources);

/// <summary>
/// Structure of one save file: its redacted path and, for SQLite, its tables and the mission table.
/// </summary>
public sealed record DiagnosticSourceInfo(
    [property: JsonPropertyName("source_path")] string SourcePath,
    [property: JsonPropertyName("exists")] bool Exists,
    [property: JsonPropertyName("source_type")] string SourceType,
    [property: JsonPropertyName("table_name")] string? TableName,
    [property: JsonPropertyName("json_field")] string? JsonField,
    [property: JsonPropertyName("structure_fingerprint")] string? StructureFingerprint,
    [property: JsonPropertyName("candidate_task_count")] int? CandidateTaskCount,
    [property: JsonPropertyName("tables")] IReadOnlyList<DiagnosticTableInfo> Tables);

public static class DiagnosticSourceScanner
{
    /// <summary>
    /// An explicit source is always kept, even when the file does not exist; station folders are
    /// searched only without one or with widen set. Duplicates are dropped ignoring case and
    /// first-seen order is kept, so a source also found under a station folder appears once.
    /// </summary>
    public static IReadOnlyList<string> FindSources(string stationId, string? source, bool widen)
    {
        var paths = new List<string>();
        if (!string.IsNullOrWhiteSpace(source))
        {
            paths.Add(source);
        }
        if (string.IsNullOrWhiteSpace(source) || widen)
        {
            // Save files are looked for beside the running station's executable and below it;
            // widening takes every running station of the catalog.
            var folders = new GroundStationDetectionService().DetectAll()
                .Where(result => result.IsRunning && (widen || string.Equals(result.StationId, stationId, StringComparison.OrdinalIgnoreCase)))
                .Select(result => Path.GetDirectoryName(result.ExecutablePath))
                .Where(folder => !string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder));
            foreach (var folder in folders)
            {
                // Files whose inferred type is empty or "file" are not saves and are skipped.
                paths.AddRange(Directory.EnumerateFiles(folder!, "*", new EnumerationOptions { RecurseSubdirectories = true })
                    .Where(path => DiagnosticReportBuilder.InferSourceType(path) is not ("" or "file")));
            }
        }
        return paths.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    public static async Task<DiagnosticScanResult> ScanAsync(IReadOnlyList<string> paths)
    {
        if (paths.Count == 0)
        {
            return new DiagnosticScanResult("no_candidate_sources", []);
        }
        var sources = new List<DiagnosticSourceInfo>();
        foreach (var path in paths)
        {
            sources.Add(await ScanSourceAsync(path));
        }
        return new DiagnosticScanResult("scanned", sources);
    }

    /// <summary>
    /// Opens the file read-only, so a scan never changes the ground station's save.
    /// </summary>
    internal static SqliteConnection OpenReadOnly(string path)
    {
        // Pooling is off, so disposing the connection closes the file instead of keeping it open
        // in a pool.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false
        }.ToString());
        connection.Open();
        return connection;
    }

    /// <summary>
    /// Table and column names cannot be bound as parameters, so they are quoted as identifiers.
    /// </summary>
    internal static string Quote(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";

    private static async Task<DiagnosticSourceInfo> ScanSourceAsync(string path)
    {
        var sourceType = DiagnosticReportBuilder.InferSourceType(path);
        // Only the redacted path is stored. Missing files and other source types return here with
        // no tables.
        var info = new DiagnosticSourceInfo(DiagnosticReportBuilder.RedactPath(path), File.Exists(path), sourceType, null, null, null, null, []);
        if (!info.Exists || sourceType != "sqlite")
        {
            return info;
        }
        await using var connection = OpenReadOnly(path);
        var tables = new List<DiagnosticTableInfo>();
        // Internal sqlite_ tables are excluded, and rowid order lists the tables as sqlite_master
        // holds them.
        foreach (var table in await QueryAsync<string>(connection, "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%' ORDER BY rowid"))
        {
            var columns = await QueryAsync<string>(connection, "SELECT name FROM pragma_table_info($table)", ("$table", table));
            tables.Add(new DiagnosticTableInfo(table, columns));
            // Once the mission table is found, later tables are still listed but no longer probed.
            if (info.TableName is not null)
            {
                continue;
            }
            foreach (var column in columns)
            {
                // The mission table is the first one with a text column that holds JSON objects.
                var objects = await QueryAsync<long>(connection,
                    $"SELECT EXISTS (SELECT 1 FROM {Quote(table)} WHERE typeof({Quote(column)}) = 'text' AND CASE WHEN json_valid({Quote(column)}) THEN json_type({Quote(column)}) = 'object' END)");
                // The probe's CASE has no ELSE, so text that is not valid JSON gives NULL and
                // never reaches json_type, which raises an error on malformed JSON; arrays and
                // scalars fail the object test. In the scanner test '[1,2]' and 'not json' are
                // passed over, and '{"altitude":50}' selects its column.
                if (objects[0] > 0)
                {
                    // The count covers every row, including rows whose column is NULL or not JSON:
                    // three in the scanner test.
                    var rows = await QueryAsync<long>(connection, $"SELECT COUNT(*) FROM {Quote(table)}");
                    info = info with { TableName = table, JsonField = column, CandidateTaskCount = (int)rows[0] };
                    break;
                }
            }
        }
        return info with { Tables = tables };
    }

    private static async Task<IReadOnlyList<T>> QueryAsync<T>(SqliteConnection connection, string sql, params (string Name, object Value)[] parameters)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            command.Parameters.AddWithValue(name, value);
        }
        var values = new List<T>();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            values.Add(reader.GetFieldValue<T>(0));
        }
        return values;
    }
}

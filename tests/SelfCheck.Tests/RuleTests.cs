/*
 * Tests that run without a ground station. They cover how the mission reader fails before any save
 * file is read, how the scanner picks the mission table in a handmade SQLite file without changing
 * it, and how the task parser infers coordinate checks from a task's answer.
 */
using Microsoft.Data.Sqlite;
using Veltadex.SelfCheck;

namespace Veltadex.SelfCheck.Tests;

public sealed class RuleTests
{
    [Fact]
    public async Task ReaderFailsBeforeAnySaveFile()
    {
        var reader = new MissionReadService();

        Assert.Equal("station_not_running", (await Assert.ThrowsAsync<MissionReadException>(() => reader.ReadAsync(null, " ", ""))).FailureCode);
        // LingDongGS resolves but has no saved mission reader; HanKun has one but is not expected
        // to be running.
        var notImplemented = await Assert.ThrowsAsync<MissionReadException>(() => reader.ReadAsync(null, "LingDongGS", ""));
        Assert.Equal(("reader_not_implemented", "LingDongGS"), (notImplemented.FailureCode, notImplemented.Station));
        Assert.Equal("source_not_found", (await Assert.ThrowsAsync<MissionReadException>(() => reader.ReadAsync(null, "HanKun", ""))).FailureCode);
    }

    [Fact]
    public async Task ScannerFindsTheMissionTableReadOnly()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var database = Path.Combine(folder, "save.sqlite3");
        // Pooling is off so the file is closed before the scan and the timestamp check.
        using (var connection = new SqliteConnection($"Data Source={database};Pooling=False"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            // settings holds no JSON object, only the array '[1,2]'. tasks.body holds one object
            // among three rows, so it becomes the mission column with a count of three.
            command.CommandText = """
                CREATE TABLE settings (key TEXT, value TEXT);
                INSERT INTO settings VALUES ('unit', 'metre'), ('list', '[1,2]');
                CREATE TABLE tasks (id INTEGER PRIMARY KEY, title TEXT, body TEXT);
                INSERT INTO tasks (title, body) VALUES ('a', '{"altitude":50}'), ('b', 'not json'), ('c', NULL);
                """;
            command.ExecuteNonQuery();
        }
        // Comparing this timestamp after the scan shows the scan wrote nothing.
        var written = File.GetLastWriteTimeUtc(database);
        // Never created: the scan must report it missing and type it by its extension.
        var missing = Path.Combine(folder, "gone.mis");

        // An explicit source without widening returns just that path.
        var sources = DiagnosticSourceScanner.FindSources("WKDES", database, false);
        Assert.Equal([database], sources);
        var scan = await DiagnosticSourceScanner.ScanAsync([database, missing]);

        Assert.Equal("scanned", scan.Status);
        var sqlite = scan.Sources[0];
        Assert.Equal(DiagnosticReportBuilder.RedactPath(database), sqlite.SourcePath);
        Assert.Equal(("sqlite", "tasks", "body", 3), (sqlite.SourceType, sqlite.TableName, sqlite.JsonField, sqlite.CandidateTaskCount));
        Assert.Equal(["settings", "tasks"], sqlite.Tables.Select(table => table.Name));
        Assert.Equal(["id", "title", "body"], sqlite.Tables[1].FieldNames);
        Assert.Equal((false, "mis", null), (scan.Sources[1].Exists, scan.Sources[1].SourceType, scan.Sources[1].TableName));
        Assert.Equal(written, File.GetLastWriteTimeUtc(database));
        Directory.Delete(folder, true);
    }

    [Fact]
    public void ParserInfersCoordinateChecksFromTheAnswer()
    {
        static string Task(string type, string extra = "") => """
            {"schema":"veltadex.self-check.v1","expected":{EXTRA},"h":{"type":"TYPE","answer":{
              "hPoint":{"lat":{"deg":30,"min":15,"sec":36,"hemisphere":"S"},"lon":{"deg":"120","min":30,"hemisphere":"W"}},
              "avoidPoint":{"lat":{"deg":31}},
              "onePoint":{"lat":{"deg":32},"lon":{"deg":121}}}}}
            """.Replace("EXTRA", extra).Replace("TYPE", type);

        var inferred = SelfCheckTaskParser.Parse(Task("latlon"))!.Expected.Array("coordinateChecks");
        // Checks are inferred for H and 1 only, in that order.
        Assert.Equal(["H", "1"], inferred.Select(check => check.GetProperty("point").GetString()));
        // 30° 15' 36" S is -(30 + 0.25 + 0.01) = -30.26; 120° 30' W, with the degrees given as a
        // string and no seconds, is -120.5.
        Assert.Equal(-30.26, inferred[0].GetProperty("latitude").GetDouble(), 9);
        Assert.Equal(-120.5, inferred[0].GetProperty("longitude").GetDouble(), 9);

        var single = SelfCheckTaskParser.Parse(Task("latlonSingle"))!.Expected.Array("coordinateChecks");
        Assert.Equal("H", Assert.Single(single).GetProperty("point").GetString());

        // Checks given in expected replace the inferred ones.
        var given = SelfCheckTaskParser.Parse(Task("latlon", "\"coordinateChecks\":[{\"point\":\"2\"}]"))!.Expected.Array("coordinateChecks");
        Assert.Equal("2", Assert.Single(given).GetProperty("point").GetString());
    }
}

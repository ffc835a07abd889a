// Stand-in for the WKDES ground station (a Windows host program that cannot be had here). Its
// executable is named WKDES, so the self-check detects it as that station. It saves the mission
// JSON files given on its command line into missions.db beside its executable, one row a mission,
// then keeps running until it is stopped.
using System.Text.Json;
using Microsoft.Data.Sqlite;

var database = Path.Combine(AppContext.BaseDirectory, "missions.db");
using (var connection = new SqliteConnection($"Data Source={database};Pooling=False"))
{
    connection.Open();
    using var create = connection.CreateCommand();
    // The file holds the missions saved by this run only.
    create.CommandText = "CREATE TABLE IF NOT EXISTS missions (id INTEGER PRIMARY KEY, name TEXT NOT NULL, content TEXT NOT NULL); DELETE FROM missions;";
    create.ExecuteNonQuery();
    foreach (var file in args)
    {
        var content = File.ReadAllText(file);
        using var document = JsonDocument.Parse(content);
        var name = document.RootElement.TryGetProperty("missionName", out var missionName) && missionName.ValueKind == JsonValueKind.String
            ? missionName.GetString()!
            : Path.GetFileNameWithoutExtension(file);
        using var insert = connection.CreateCommand();
        insert.CommandText = "INSERT INTO missions (name, content) VALUES ($name, $content)";
        insert.Parameters.AddWithValue("$name", name);
        insert.Parameters.AddWithValue("$content", content);
        insert.ExecuteNonQuery();
    }
}
Console.WriteLine($"WKDES 已保存 {args.Length} 个任务：{database}");
await Task.Delay(Timeout.Infinite);

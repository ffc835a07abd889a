/*
 * Holds a fixed table of ground-station definitions, keyed by identifier. Each definition carries
 * a display name, a version, the process names to look for and two capability flags. Resolve looks
 * an identifier up, and for null, blank or unknown input it builds a placeholder definition
 * instead of throwing, so callers always get a non-null result. All exposes the same definitions
 * as a list built once when the type initializes.
 */
namespace Veltadex.SelfCheck;

public sealed record GroundStationDefinition(
    string Id,
    string DisplayName,
    string Version,
    IReadOnlyList<string> ProcessNames,
    bool AdapterImplemented,
    bool SavedMissionReaderImplemented = false)
{
    /// <summary>
    /// Defaults to an empty array, so readers can enumerate it without a null check; here only the
    /// entry with two process names sets keywords.
    /// </summary>
    public IReadOnlyList<string> WindowTitleKeywords { get; init; } = Array.Empty<string>();
}

public static class GroundStationCatalog
{
    /// <summary>
    /// Keys compare with OrdinalIgnoreCase, so "wkdes" and "WKDES" reach the same entry; each key
    /// repeats its definition's Id.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, GroundStationDefinition> Definitions =
        new Dictionary<string, GroundStationDefinition>(StringComparer.OrdinalIgnoreCase)
        {
            ["LinkGCS2"] = new(
                "LinkGCS2",
                "翎客",
                "V3.0.13",
                ["LinkGCS2"],
                true,
                true),
            ["LinkGroundControl"] = new(
                "LinkGroundControl",
                "翎客",
                "V0.1.6",
                ["LinkGroundControl"],
                true,
                true),
            ["WKDES"] = new(
                "WKDES",
                "华科尔",
                "1.0.68-0814-release",
                ["WKDES", "WKGCS"],
                true,
                true)
            {
                WindowTitleKeywords = ["华科尔", "WKDES", "WKGCS"]
            },
            ["YaLian"] = new(
                "YaLian",
                "亚联",
                "V1.0.25",
                ["YLAS"],
                true,
                true),
            ["HanKun"] = new(
                "HanKun",
                "汉鲲",
                "3.2.2.5",
                ["RGroundControlStation"],
                false,
                true),
            ["LingDongGS"] = new(
                "LingDongGS",
                "灵动/凌动",
                "V2.4.9",
                ["LingDongGS"],
                true,
                false)
        };

    /// <summary>
    /// Copied once from the dictionary's values, so its order is the dictionary's enumeration
    /// order.
    /// </summary>
    public static IReadOnlyList<GroundStationDefinition> All { get; } = Definitions.Values.ToList();

    public static GroundStationDefinition Resolve(string? id)
    {
        // The blank check must come first because TryGetValue throws on a null key.
        if (!string.IsNullOrWhiteSpace(id) && Definitions.TryGetValue(id, out var definition))
        {
            return definition;
        }

        // For example, Resolve("abc") gives Id "abc", a fixed placeholder display name, no process
        // names and both flags false.
        return new GroundStationDefinition(id ?? "", "未识别地面站", "", Array.Empty<string>(), false, false);
    }
}

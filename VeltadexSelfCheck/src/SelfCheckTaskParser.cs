/*
 * Turns a raw task JSON string into a SelfCheckTask, and returns null unless the schema is
 * "veltadex.self-check.v1" and "expected" is an object. The expected properties go into a
 * case-insensitive dictionary. When that dictionary has no non-empty coordinateChecks array,
 * checks are derived from the points under h.answer and added to it. Missing string fields become
 * empty, and the title falls back to a fixed default. Malformed JSON makes JsonDocument.Parse
 * throw instead of returning null.
 */
using System.Text.Json;

namespace Veltadex.SelfCheck;

public static class SelfCheckTaskParser
{
    public static SelfCheckTask? Parse(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // The document is disposed when Parse returns, which is why the expected values are cloned
        // below.
        using var document = JsonDocument.Parse(raw);
        var root = document.RootElement;
        if (!root.TryGetProperty("schema", out var schema) || schema.GetString() != "veltadex.self-check.v1") return null;
        if (!root.TryGetProperty("expected", out var expected) || expected.ValueKind != JsonValueKind.Object) return null;
        // Clone detaches each value from the disposed document; two names differing only in case
        // make ToDictionary throw.
        var expectedValues = expected.EnumerateObject().ToDictionary(property => property.Name, property => property.Value.Clone(), StringComparer.OrdinalIgnoreCase);
        if (!expectedValues.TryGetValue("coordinateChecks", out var existingChecks) || existingChecks.ValueKind != JsonValueKind.Array || existingChecks.GetArrayLength() == 0)
        {
            var inferred = InferCoordinateChecks(root);
            // Inferred checks replace a missing, non-array or empty entry; if nothing can be
            // inferred, the original entry is kept as it is.
            if (inferred.Count > 0) expectedValues["coordinateChecks"] = JsonSerializer.SerializeToElement(inferred);
        }
        return new()
        {
            Schema = schema.GetString()!,
            SessionId = root.TryGetProperty("sessionId", out var sid) ? sid.GetString() ?? "" : "",
            CallbackToken = root.TryGetProperty("callbackToken", out var token) ? token.GetString() ?? "" : "",
            ReturnUrl = root.TryGetProperty("returnUrl", out var ret) ? ret.GetString() ?? "" : "",
            QuestionId = root.TryGetProperty("questionId", out var qid) ? qid.GetString() ?? "" : "",
            Title = root.TryGetProperty("title", out var title) ? title.GetString() ?? "预规划题目" : "预规划题目",
            QuestionText = root.TryGetProperty("questionText", out var text) ? text.GetString() ?? "" : "",
            Expected = new() { Values = expectedValues }
        };
    }

    /// <summary>
    /// Reads only root.h.answer and emits points in the order H, avoid, then 1, leaving out 1 for
    /// the latlonSingle type.
    /// </summary>
    private static List<object> InferCoordinateChecks(JsonElement root)
    {
        var result = new List<object>();
        if (!root.TryGetProperty("h", out var h) || h.ValueKind != JsonValueKind.Object || !h.TryGetProperty("answer", out var answer) || answer.ValueKind != JsonValueKind.Object)
            return result;

        AddPoint(answer, "hPoint", "H", result);
        AddPoint(answer, "avoidPoint", "avoid", result);
        // A missing type becomes the empty string, which is not latlonSingle, so onePoint is still
        // checked.
        var type = h.TryGetProperty("type", out var typeElement) ? typeElement.GetString() : "";
        if (!string.Equals(type, "latlonSingle", StringComparison.OrdinalIgnoreCase))
            AddPoint(answer, "onePoint", "1", result);
        return result;
    }

    private static void AddPoint(JsonElement answer, string property, string label, List<object> checks)
    {
        // A point that is absent, or whose lat or lon cannot be parsed, is skipped silently.
        if (!answer.TryGetProperty(property, out var point) ||
            !TryCoordinate(point, out var latitude, out var longitude)) return;
        // Produces entries such as { point = "H", latitude = 31.5, longitude = 121.25 }.
        checks.Add(new { point = label, latitude, longitude });
    }

    private static bool TryCoordinate(JsonElement point, out double latitude, out double longitude)
    {
        latitude = longitude = 0;
        if (point.ValueKind != JsonValueKind.Object ||
            !point.TryGetProperty("lat", out var lat) ||
            !point.TryGetProperty("lon", out var lon)) return false;
        // Latitude defaults to the northern hemisphere and longitude to the eastern one.
        if (!TryDms(lat, "N", out latitude) || !TryDms(lon, "E", out longitude)) return false;
        return true;
    }

    private static bool TryDms(JsonElement value, string defaultHemisphere, out double result)
    {
        result = 0;
        if (value.ValueKind != JsonValueKind.Object) return false;
        // Only deg is required; a missing or unparsable min or sec stays 0.
        if (!TryNumber(value, "deg", out var degrees)) return false;
        TryNumber(value, "min", out var minutes);
        TryNumber(value, "sec", out var seconds);
        var hemisphere = value.TryGetProperty("hemisphere", out var h) ? h.GetString() : defaultHemisphere;
        // Signs on the parts are dropped and only the hemisphere sets the sign, e.g. deg 31, min
        // 30, sec 0 gives 31.5, or -31.5 with "S"; the match is case-sensitive.
        var magnitude = Math.Abs(degrees) + Math.Abs(minutes) / 60 + Math.Abs(seconds) / 3600;
        result = hemisphere is "S" or "W" ? -magnitude : magnitude;
        return true;
    }

    private static bool TryNumber(JsonElement element, string property, out double value)
    {
        value = 0;
        if (!element.TryGetProperty(property, out var number)) return false;
        // Accepts JSON numbers or invariant-culture numeric strings such as "31.5"; any other kind
        // fails.
        return number.ValueKind == JsonValueKind.Number
            ? number.TryGetDouble(out value)
            : number.ValueKind == JsonValueKind.String && double.TryParse(number.GetString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value);
    }
}

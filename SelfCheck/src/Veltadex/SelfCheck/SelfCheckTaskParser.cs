/*
 * Turns a raw self-check JSON string into a SelfCheckTask and keeps the "expected" object as
 * cloned elements with case-insensitive keys. If no usable coordinateChecks list is present, Parse
 * infers one from h.answer. Each point there goes through AddPoint, TryCoordinate, TryDms and
 * TryNumber, which turn degree, minute and second parts into signed decimal degrees. The inferred
 * list is serialized back into a JsonElement beside the other expected values.
 */
using System.Globalization;
using System.Text.Json;

namespace Veltadex.SelfCheck;

public static class SelfCheckTaskParser
{
    public static SelfCheckTask? Parse(string raw)
    {
        // Blank input returns null, but non-blank text that is not valid JSON makes
        // JsonDocument.Parse throw.
        if (string.IsNullOrWhiteSpace(raw)) return null;
        using var document = JsonDocument.Parse(raw);
        var root = document.RootElement;
        // Only the "veltadex.self-check.v1" schema is accepted; any other or missing schema yields
        // null rather than a partial task.
        if (!root.TryGetProperty("schema", out var schema) || schema.GetString() != "veltadex.self-check.v1") return null;
        if (!root.TryGetProperty("expected", out var expectedElement) || expectedElement.ValueKind != JsonValueKind.Object) return null;
        // Each value is cloned because the document is disposed when Parse returns.
        var values = expectedElement.EnumerateObject().ToDictionary(property => property.Name, property => property.Value.Clone(), StringComparer.OrdinalIgnoreCase);
        // Inference runs only when coordinateChecks is missing, is not an array or is empty, and
        // it replaces the entry only if at least one point was read.
        if ((!values.TryGetValue("coordinateChecks", out var checks) || checks.ValueKind != JsonValueKind.Array || checks.GetArrayLength() == 0) && InferCoordinateChecks(root) is { Count: > 0 } inferred)
        {
            values["coordinateChecks"] = JsonSerializer.SerializeToElement(inferred);
        }
        // Missing string properties become empty strings, and a missing title becomes the fixed
        // default.
        return new SelfCheckTask
        {
            Schema = schema.GetString() ?? "",
            SessionId = root.TryGetProperty("sessionId", out var sessionId) ? sessionId.GetString() ?? "" : "",
            CallbackToken = root.TryGetProperty("callbackToken", out var token) ? token.GetString() ?? "" : "",
            ReturnUrl = root.TryGetProperty("returnUrl", out var returnUrl) ? returnUrl.GetString() ?? "" : "",
            QuestionId = root.TryGetProperty("questionId", out var questionId) ? questionId.GetString() ?? "" : "",
            Title = root.TryGetProperty("title", out var title) ? title.GetString() ?? "预规划题目" : "预规划题目",
            QuestionText = root.TryGetProperty("questionText", out var text) ? text.GetString() ?? "" : "",
            Expected = new ExpectedValues { Values = values },
        };
    }

    private static List<object> InferCoordinateChecks(JsonElement root)
    {
        var checks = new List<object>();
        if (!root.TryGetProperty("h", out var h) || h.ValueKind != JsonValueKind.Object
            || !h.TryGetProperty("answer", out var answer) || answer.ValueKind != JsonValueKind.Object)
        {
            return checks;
        }

        AddPoint(answer, "hPoint", "H", checks);
        AddPoint(answer, "avoidPoint", "avoid", checks);
        // Only the latlonSingle type skips onePoint. A missing type counts as "" and still adds
        // it, so the list holds up to three checks labelled H, avoid and 1.
        var type = h.TryGetProperty("type", out var answerType) ? answerType.GetString() : "";
        if (!string.Equals(type, "latlonSingle", StringComparison.OrdinalIgnoreCase))
        {
            AddPoint(answer, "onePoint", "1", checks);
        }
        return checks;
    }

    private static void AddPoint(JsonElement answer, string property, string label, List<object> checks)
    {
        // A point that is missing or fails to parse is skipped without failing the whole
        // inference.
        if (!answer.TryGetProperty(property, out var point) || !TryCoordinate(point, out var latitude, out var longitude)) return;
        checks.Add(new { point = label, latitude, longitude });
    }

    private static bool TryCoordinate(JsonElement point, out double latitude, out double longitude)
    {
        latitude = 0;
        longitude = 0;
        if (point.ValueKind != JsonValueKind.Object || !point.TryGetProperty("lat", out var latValue) || !point.TryGetProperty("lon", out var lonValue))
        {
            return false;
        }

        // Both lat and lon must parse; latitude defaults to the north hemisphere and longitude to
        // the east.
        if (!TryDms(latValue, "N", out latitude) || !TryDms(lonValue, "E", out longitude)) return false;
        return true;
    }

    private static bool TryDms(JsonElement value, string defaultHemisphere, out double result)
    {
        result = 0;
        if (value.ValueKind != JsonValueKind.Object
            || !TryNumber(value, "deg", out var degrees))
        {
            return false;
        }

        // Minutes and seconds are optional and count as 0 when missing; only deg is required.
        TryNumber(value, "min", out var minutes);
        TryNumber(value, "sec", out var seconds);
        var hemisphere = value.TryGetProperty("hemisphere", out var hemValue) ? hemValue.GetString() : defaultHemisphere;
        // For example, deg 30, min 15 and sec 36 give 30 + 0.25 + 0.01 = 30.26, and hemisphere S
        // makes it -30.26. Signs on the parts are dropped, so only the hemisphere sets the
        // direction.
        var magnitude = Math.Abs(degrees) + Math.Abs(minutes) / 60 + Math.Abs(seconds) / 3600;
        result = hemisphere is "S" or "W" ? -magnitude : magnitude;
        return true;
    }

    private static bool TryNumber(JsonElement element, string property, out double value)
    {
        value = 0;
        if (!element.TryGetProperty(property, out var number)) return false;
        // The value may be a JSON number or a numeric string, which is parsed with the invariant
        // culture so that "12.5" reads the same on any locale.
        if (number.ValueKind == JsonValueKind.Number) return number.TryGetDouble(out value);
        return number.ValueKind == JsonValueKind.String
               && double.TryParse(number.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }
}

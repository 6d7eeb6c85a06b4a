/*
 * Pulls a readable error text out of a JSON response body. It returns the non-blank "error" string
 * first, then a non-blank "title" string, and otherwise null. Blank input, malformed JSON and
 * non-object roots all yield null.
 */
using System.Text.Json;

namespace BrameLor.Wpf.Services;

internal static class ApiErrorJson
{
    public static string? TryReadError(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;

        try
        {
            using var doc = JsonDocument.Parse(json);
            // An array or scalar root has no properties to read.
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return null;

            if (doc.RootElement.TryGetProperty("error", out var errProp))
            {
                var e = errProp.GetString();
                if (!string.IsNullOrWhiteSpace(e))
                    return e;
            }

            if (doc.RootElement.TryGetProperty("title", out var titleProp))
            {
                var t = titleProp.GetString();
                if (!string.IsNullOrWhiteSpace(t))
                    return t;
            }
        }
        catch (JsonException)
        {
        }

        return null;
    }
}

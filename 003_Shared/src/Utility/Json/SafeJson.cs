/*
 * Checks that text parses as JSON and returns it re-serialized in compact form, or null when the
 * input is blank or malformed.
 */
using System.Text.Json;

namespace Shared.Utility.Json;

public static class SafeJson
{
    public static string TryNormalize(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            return JsonSerializer.Serialize(doc.RootElement);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

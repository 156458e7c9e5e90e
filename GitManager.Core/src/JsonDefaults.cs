/*
 * Holds the one serializer setup shared by the store and migrator: indented output, camelCase
 * names and enum strings, and null properties left out.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GitManager.Core;

public static class JsonDefaults
{
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };
}

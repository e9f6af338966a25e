/*
 * Shared serializer options: camelCase names when writing, case-insensitive names when reading,
 * and indented output. SignatureSidecar maps three explicitly named JSON fields.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorvaBex.Launcher.Core;

public static class Json
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };
}

public sealed record SignatureSidecar(
    [property: JsonPropertyName("schemaVersion")] int SchemaVersion,
    [property: JsonPropertyName("alg")] string Alg,
    [property: JsonPropertyName("value")] string Value);

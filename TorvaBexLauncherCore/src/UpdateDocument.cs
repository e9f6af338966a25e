using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TorvaBex.Launcher.Core;

/// <summary>Root of the launcher's update document.</summary>
public sealed record UpdateDocument(
    [property: JsonPropertyName("schemaVersion")] int SchemaVersion,
    [property: JsonPropertyName("generatedAt")] string GeneratedAt,
    [property: JsonPropertyName("game")] UpdateGame Game,
    [property: JsonPropertyName("launcher")] UpdateLauncher Launcher,
    [property: JsonPropertyName("patches")] IReadOnlyList<UpdatePatchSet> Patches);

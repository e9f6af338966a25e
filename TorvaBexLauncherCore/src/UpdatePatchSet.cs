using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TorvaBex.Launcher.Core;

/// <summary>Delta payloads that move an installed game from one version to another.</summary>
public sealed record UpdatePatchSet(
    [property: JsonPropertyName("fromVersion")] string FromVersion,
    [property: JsonPropertyName("toVersion")] string ToVersion,
    [property: JsonPropertyName("files")] IReadOnlyList<UpdatePatchFile> Files);

using System.Text.Json.Serialization;

namespace TorvaBex.Launcher.Core;

/// <summary>One file in a patch set.</summary>
public sealed record UpdatePatchFile(
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("fromSha256")] string FromSha256,
    [property: JsonPropertyName("toSha256")] string ToSha256,
    [property: JsonPropertyName("patch")] string Patch,
    [property: JsonPropertyName("patchBytes")] long PatchBytes,
    [property: JsonPropertyName("patchSha256")] string PatchSha256);

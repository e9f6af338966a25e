using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TorvaBex.Launcher.Core;

/// <summary>Game update section: where the manifest lives and which releases are allowed.</summary>
public sealed record UpdateGame(
    [property: JsonPropertyName("latestVersion")] string LatestVersion,
    [property: JsonPropertyName("minSupportedVersion")] string MinSupportedVersion,
    [property: JsonPropertyName("manifestUrl")] string ManifestUrl,
    [property: JsonPropertyName("manifestSha256")] string ManifestSha256,
    [property: JsonPropertyName("notes")] IReadOnlyDictionary<string, string> Notes);

using System.Text.Json.Serialization;

namespace TorvaBex.Launcher.Core;

/// <summary>Metadata for the launcher's own self-update.</summary>
public sealed record UpdateLauncher(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("sizeBytes")] long SizeBytes,
    [property: JsonPropertyName("sha256")] string Sha256);

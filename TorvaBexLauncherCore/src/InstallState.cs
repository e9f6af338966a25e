/*
 * Keeps the installed version and a string-to-string file map in install-state.json in the install
 * directory. LoadAsync yields null when the file is missing or its JSON is malformed, while other
 * read errors propagate. SaveAsync stamps UpdatedAt and writes through a temporary file.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorvaBex.Launcher.Core;

public sealed class InstallState
{
    public const string FileName = "install-state.json";

    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; set; } = 1;

    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    [JsonPropertyName("updatedAt")]
    public string UpdatedAt { get; set; } = "";

    [JsonPropertyName("files")]
    public Dictionary<string, string> Files { get; set; } = new(StringComparer.Ordinal);

    public static async Task<InstallState?> LoadAsync(
        string installDir,
        CancellationToken cancellationToken = default)
    {
        var path = Path.Combine(installDir, FileName);
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            await using var stream = File.OpenRead(path);
            // A JSON null literal also comes back as null.
            return await JsonSerializer.DeserializeAsync<InstallState>(
                stream, Json.Options, cancellationToken).ConfigureAwait(false);
        }
        catch (JsonException)
        {
            // Malformed JSON is treated the same as having no state.
            return null;
        }
    }

    public async Task SaveAsync(string installDir, CancellationToken cancellationToken = default)
    {
        // Round-trip ("O") UTC timestamp, refreshed on every save.
        UpdatedAt = DateTimeOffset.UtcNow.ToString("O");
        var path = Path.Combine(installDir, FileName);
        var tempPath = path + ".tmp";
        await using (var stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            await JsonSerializer.SerializeAsync(stream, this, Json.Options, cancellationToken).ConfigureAwait(false);
        }
        // Writing to ".tmp" and then moving it over the real file means an interrupted write
        // leaves the previous file in place.
        File.Move(tempPath, path, overwrite: true);
    }
}

/*
 * Holds the launcher's persisted settings as JSON in a per-user folder under local application
 * data, which Log also uses. Load falls back to defaults when the file is missing or malformed,
 * and Save rewrites the whole file.
 */
using System;
using System.IO;
using System.Text.Json;
using TorvaBex.Launcher.Core;

namespace TorvaBex.Launcher;

public sealed class LauncherConfig
{
    public string? InstallDir { get; set; }
    /// <summary>Where update.json is read; null reads <see cref="Endpoints.UpdateJsonUrl"/>.</summary>
    public string? UpdateJsonUrl { get; set; }
    /// <summary>Base URL that manifest blob and patch paths are relative to; null reads
    /// <see cref="Endpoints.StorageBase"/>.</summary>
    public string? StorageBase { get; set; }
    public string Language { get; set; } = "en";

    public static string ConfigDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TorvaBexLauncher");
    public static string DefaultInstallDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Programs", "TorvaBex");
    private static string ConfigPath => Path.Combine(ConfigDir, "config.json");

    public static LauncherConfig Load()
    {
        // Only malformed JSON is absorbed; I/O or permission errors while reading propagate to the
        // caller.
        try
        {
            if (File.Exists(ConfigPath))
            {
                // A file containing just the JSON literal null deserializes to null, which also
                // yields defaults.
                return JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllText(ConfigPath), Json.Options)
                    ?? new LauncherConfig();
            }
        }
        catch (JsonException)
        {
        }
        return new LauncherConfig();
    }

    public void Save()
    {
        Directory.CreateDirectory(ConfigDir);
        // Overwrites the previous file in place with the current values serialized through the
        // shared Json options.
        File.WriteAllText(ConfigPath, JsonSerializer.Serialize(this, Json.Options));
    }
}

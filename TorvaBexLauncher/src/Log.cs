/*
 * Appends lines stamped with local time to the millisecond to launcher.log in the config folder.
 */
using System;
using System.IO;

namespace TorvaBex.Launcher;

public static class Log
{
    public static string LogPath => Path.Combine(LauncherConfig.ConfigDir, "launcher.log");

    public static void Write(string message)
    {
        try
        {
            Directory.CreateDirectory(LauncherConfig.ConfigDir);
            // An IOException is swallowed, so a failed write does not interrupt the caller.
            File.AppendAllText(LogPath, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
        }
        catch (IOException)
        {
        }
    }
}

/*
 * Exposes the assembly version as Major.Minor.Build; an unset build number (-1) becomes 0, and a
 * missing version yields 0.0.0.
 */
using System;
using System.Reflection;

namespace TorvaBex.Launcher;

public static class LauncherBuildInfo
{
    public static string Version { get; } = FormatVersion(Assembly.GetExecutingAssembly().GetName().Version);

    private static string FormatVersion(Version? version)
    {
        return version is null
            ? "0.0.0"
            : $"{version.Major}.{version.Minor}.{Math.Max(0, version.Build)}";
    }
}

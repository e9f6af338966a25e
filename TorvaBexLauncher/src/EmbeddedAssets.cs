/*
 * Reads the release signing public key, stored as a PEM text resource inside the launcher
 * assembly, and returns it as a string.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using TorvaBex.Launcher.Core;

namespace TorvaBex.Launcher;

public static class EmbeddedAssets
{
    public static string ReleasePublicKeyPem()
    {
        var assembly = Assembly.GetExecutingAssembly();
        // Matched by case-insensitive suffix because manifest names carry a prefix; the first
        // match wins, and no match throws LauncherException SIGNING_PUBLIC_KEY_MISSING.
        var resourceName = assembly.GetManifestResourceNames()
            .FirstOrDefault(candidate => candidate.EndsWith(
                "release-signing-public.pem",
                StringComparison.OrdinalIgnoreCase))
            ?? throw new LauncherException(
                "SIGNING_PUBLIC_KEY_MISSING",
                "Embedded release public key resource is missing.");
        using var stream = assembly.GetManifestResourceStream(resourceName)!;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}

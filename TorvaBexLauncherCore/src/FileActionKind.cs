namespace TorvaBex.Launcher.Core;

/// <summary>What the engine decided to do with a single manifest file.</summary>
public enum FileActionKind
{
    /// <summary>The local file already matches the manifest.</summary>
    Keep,
    /// <summary>A patch from the local version's hash exists; apply it and verify.</summary>
    Patch,
    /// <summary>There's no applicable patch, or it failed; download the compressed blob.</summary>
    DownloadBlob
}

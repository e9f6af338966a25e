namespace TorvaBex.Launcher.Core;

/// <summary>What <see cref="UpdateEngine.PlanAsync"/> decided for one manifest file; <see cref="Patch"/>
/// is set only for <see cref="FileActionKind.Patch"/>.</summary>
public sealed record FileAction(ManifestFile File, FileActionKind Kind, UpdatePatchFile? Patch = null);

/// <summary>The per-file actions of one update run, in manifest order, with the totals that its
/// progress is measured against.</summary>
public sealed record UpdatePlan(IReadOnlyList<FileAction> Actions)
{
    /// <summary>Network bytes: the patch for a patched file, the blob for a downloaded one, nothing
    /// for a kept file.</summary>
    public long TotalTransferBytes => Actions.Sum(TransferBytes);

    /// <summary>Work as <see cref="UpdateEngine.ExecuteAsync"/> counts it: each transfer, then the
    /// installed file's size once it is written.</summary>
    public long TotalWorkBytes => Actions
        .Where(action => action.Kind != FileActionKind.Keep)
        .Sum(action => TransferBytes(action) + action.File.SizeBytes);

    private static long TransferBytes(FileAction action) => action.Kind switch
    {
        FileActionKind.Patch => action.Patch!.PatchBytes,
        FileActionKind.DownloadBlob => action.File.BlobBytes,
        _ => 0
    };
}

using System.Net.Http;

namespace TorvaBex.Launcher.Core;

/// <summary>
/// Raw update progress, independent of the UI. <see cref="Phase"/> is one of
/// <c>"download"</c> (fetching bytes), <c>"install"</c> (verifying / decompressing / patching / writing
/// into the game folder) or <c>"done"</c>. <see cref="CurrentFile"/> is the game-relative path in
/// flight and may be <see langword="null"/>. <see cref="DoneWorkBytes"/> and
/// <see cref="TotalWorkBytes"/> measure overall completion — their ratio may move backwards if a file
/// falls back to its full blob. The transfer counters measure actual network bytes.
/// </summary>
public sealed record UpdateProgress(
    string Phase,
    string? CurrentFile,
    long DoneWorkBytes,
    long TotalWorkBytes,
    long TransferredBytes,
    long TotalTransferBytes);

/// <summary>Updates a game folder to the manifest version. See <see cref="UpdateEngine"/>.</summary>
public sealed class UpdateEngine
{
    /// <summary>Work directory inside the install folder, kept out of the game so a verifier never
    /// mistakes launcher scratch space for game files.</summary>
    public const string WorkDirName = ".launcher-work";

    private readonly BlobDownloader _downloader;
    private readonly string _storageBaseUrl;

    public UpdateEngine(BlobDownloader downloader, string storageBaseUrl)
    {
        _downloader = downloader;
        _storageBaseUrl = storageBaseUrl;
    }

    /// <summary>Removes staging files left by an interrupted run that can't be resumed (a half-written
    /// staged file from patching or restoring).</summary>
    public static void CleanupNonResumableStaging(string installDir)
    {
        var workDir = Path.Combine(installDir, WorkDirName);
        if (!Directory.Exists(workDir)) return;
        var staged = Path.Combine(workDir, "staged.bin");
        File.Delete(staged);
        File.Delete(staged + ".patching");
        File.Delete(staged + ".restoring");
    }

    /// <summary>Hashes local files (with a <paramref name="repairScan"/> ignoring the local state file)
    /// and decides, per manifest file, the cheapest way to bring it up to date. Re-hashing everything
    /// is what makes the launcher self-healing against files corrupted outside it.</summary>
    public async Task<UpdatePlan> PlanAsync(
        string installDir,
        GameManifest manifest,
        UpdateDocument update,
        InstallState? state,
        bool repairScan,
        CancellationToken cancellationToken = default,
        Action<int, int>? onScanProgress = null)
    {
        var offeredPatches = new Dictionary<string, UpdatePatchFile>();
        if (state?.Version is { Length: > 0 } fromVersion)
        {
            foreach (var patchSet in update.Patches ?? [])
            {
                if (patchSet.FromVersion != fromVersion || patchSet.ToVersion != manifest.Version) continue;
                foreach (var file in patchSet.Files) offeredPatches[file.Path] = file;
            }
        }

        var actions = new List<FileAction>(manifest.Files.Count);
        var scanned = 0;
        foreach (var file in manifest.Files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var localPath = Path.Combine(installDir, file.Path.Replace('/', Path.DirectorySeparatorChar));

            string? localHash = null;
            if (File.Exists(localPath) && new FileInfo(localPath).Length == file.SizeBytes)
            {
                // Normal mode trusts the state file and skips hashing a file the launcher itself wrote.
                var recorded = state?.Files.GetValueOrDefault(file.Path);
                localHash = !repairScan && recorded == file.Sha256
                    ? recorded
                    : await Hashing.Sha256FileAsync(localPath, cancellationToken).ConfigureAwait(false);
            }
            else if (File.Exists(localPath) && offeredPatches.ContainsKey(file.Path))
            {
                // Different length but a patch is offered: hash the file to see whether the patch
                // applies to it.
                localHash = await Hashing.Sha256FileAsync(localPath, cancellationToken).ConfigureAwait(false);
            }

            if (localHash == file.Sha256)
            {
                actions.Add(new FileAction(file, FileActionKind.Keep));
            }
            else if (localHash is not null
                     && offeredPatches.TryGetValue(file.Path, out var patch)
                     && patch.FromSha256 == localHash)
            {
                actions.Add(new FileAction(file, FileActionKind.Patch, patch));
            }
            else
            {
                actions.Add(new FileAction(file, FileActionKind.DownloadBlob));
            }

            scanned++;
            onScanProgress?.Invoke(scanned, manifest.Files.Count);
        }

        return new UpdatePlan(actions);
    }

    /// <summary>Reports <paramref name="phase"/> with cumulative byte counts, where the <c>inFlightWork</c>
    /// and <c>inFlightTransfer</c> arguments are progress inside the file currently being handled.</summary>
    private sealed class ProgressTracker(IProgress<UpdateProgress>? progress)
    {
        public long DoneWork;
        public long TotalWork;
        public long Transferred;
        public long TotalTransfer;

        public void Report(string phase, string? file, long inFlightWork, long inFlightTransfer) =>
            progress?.Report(new UpdateProgress(phase, file, DoneWork + inFlightWork, TotalWork,
                Transferred + inFlightTransfer, TotalTransfer));
    }

    /// <summary>
    /// Applies <paramref name="plan"/>: patches where offered, blobs otherwise, then moves each staged
    /// file into place and saves the install state.
    /// </summary>
    public async Task ExecuteAsync(
        string installDir,
        GameManifest manifest,
        UpdatePlan plan,
        CancellationToken cancellationToken = default,
        IProgress<UpdateProgress>? progress = null)
    {
        var workDir = Path.Combine(installDir, WorkDirName);
        Directory.CreateDirectory(workDir);

        var tracker = new ProgressTracker(progress)
        {
            TotalWork = plan.TotalWorkBytes,
            TotalTransfer = plan.TotalTransferBytes,
        };

        CleanupNonResumableStaging(installDir);
        var stagedPath = Path.Combine(workDir, "staged.bin");

        // Each file goes: compute staged file (patch / download) → Move. Blobs and patches are deleted
        // inside their per-file handler, so no cross-file cleanup is needed.

        foreach (var action in plan.Actions)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (action.Kind == FileActionKind.Keep) continue;

            var file = action.File;
            var localPath = Path.Combine(installDir, file.Path.Replace('/', Path.DirectorySeparatorChar));

            if (action.Kind == FileActionKind.Patch)
            {
                var patch = action.Patch!;
                var patchLocal = Path.Combine(workDir, Path.GetFileName(patch.Patch));

                tracker.Report("download", file.Path, 0, 0);
                await _downloader.DownloadAsync(
                    _storageBaseUrl + patch.Patch, patchLocal, patch.PatchBytes, patch.PatchSha256,
                    cancellationToken,
                    (done, _) => tracker.Report("download", file.Path, done, done)
                ).ConfigureAwait(false);
                tracker.Transferred += patch.PatchBytes;
                tracker.DoneWork += patch.PatchBytes;

                tracker.Report("install", file.Path, 0, 0);
                try
                {
                    await TncdPatcher.ApplyAsync(
                        localPath, patchLocal, stagedPath, cancellationToken,
                        (done, _) => tracker.Report("install", file.Path, done, 0)
                    ).ConfigureAwait(false);
                }
                catch (LauncherException)
                {
                    // A malformed or non-matching patch (say, local data that disagrees with
                    // patch.FromSha256) shouldn't break the update — substituting the full blob gives
                    // the same end result.
                    File.Delete(patchLocal);
                    tracker.TotalTransfer += file.BlobBytes;
                    tracker.TotalWork += file.BlobBytes;

                    await DownloadBlobToStagedAsync(file, stagedPath, workDir,
                            (phase, work, transfer) => tracker.Report(phase, file.Path, work, transfer),
                            cancellationToken)
                        .ConfigureAwait(false);
                    tracker.Transferred += file.BlobBytes;
                    tracker.DoneWork += file.BlobBytes;
                }
                File.Delete(patchLocal);
            }
            else
            {
                await DownloadBlobToStagedAsync(file, stagedPath, workDir,
                        (phase, work, transfer) => tracker.Report(phase, file.Path, work, transfer),
                        cancellationToken)
                    .ConfigureAwait(false);
                tracker.Transferred += file.BlobBytes;
                tracker.DoneWork += file.BlobBytes;
            }

            // Every code path above leaves the new file at the staged path.
            Directory.CreateDirectory(Path.GetDirectoryName(localPath)!);
            File.Move(stagedPath, localPath, true);
            tracker.DoneWork += file.SizeBytes;
            tracker.Report("install", file.Path, 0, 0);
        }

        var state = new InstallState { Version = manifest.Version };
        foreach (var file in manifest.Files) state.Files[file.Path] = file.Sha256;
        await state.SaveAsync(installDir, cancellationToken).ConfigureAwait(false);
        tracker.Report("done", null, 0, 0);
    }

    /// <summary>Downloads <paramref name="file"/>'s blob, restores the file at
    /// <paramref name="stagedPath"/>, then deletes the blob.</summary>
    private async Task DownloadBlobToStagedAsync(
        ManifestFile file,
        string stagedPath,
        string workDir,
        Action<string, long, long> report,
        CancellationToken cancellationToken)
    {
        var blobLocal = Path.Combine(workDir, Path.GetFileName(file.Blob));
        await _downloader.DownloadAsync(
            _storageBaseUrl + file.Blob, blobLocal, file.BlobBytes, file.BlobSha256, cancellationToken,
            (done, _) => report("download", done, done)
        ).ConfigureAwait(false);

        await BlobStore.RestoreAsync(
            blobLocal, file.Compression, stagedPath, file.Sha256, cancellationToken,
            done => report("install", file.BlobBytes + done, file.BlobBytes)
        ).ConfigureAwait(false);

        File.Delete(blobLocal); // no longer needed once the file is restored
    }
}

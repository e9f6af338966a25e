/*
 * Estimates how many free bytes an update plan needs. RequiredFreeBytes measures, for each
 * non-Keep action, the current target and any blob and patch bytes already downloaded.
 * CalculateRequiredFreeBytes walks the actions in order, tracks the peak extra disk use, and adds
 * a safety slack. Overflow in any sum throws OverflowException.
 */
namespace TorvaBex.Launcher.Core;

public sealed record DiskActionEstimate(
    long ExistingTargetBytes,
    long TargetBytes,
    long BlobBytes,
    long ExistingBlobTempBytes = 0,
    long? PatchBytes = null,
    long ExistingPatchTempBytes = 0);

public static class DiskSpaceEstimator
{
    /// <summary>
    /// Default slack added to the peak: 512 MiB.
    /// </summary>
    public const long SafetySlackBytes = 512L * 1024 * 1024;

    /// <summary>
    /// Kept files are skipped because they need no new space. Work files are looked up by name only
    /// under .launcher-work.
    /// </summary>
    public static long RequiredFreeBytes(string installDir, UpdatePlan plan, long slackBytes = SafetySlackBytes)
    {
        var workDir = Path.Combine(installDir, UpdateEngine.WorkDirName);
        return CalculateRequiredFreeBytes(plan.Actions
            .Where(action => action.Kind != FileActionKind.Keep)
            .Select(action =>
            {
                // Plan paths use '/', which is converted to the platform separator.
                var target = Path.Combine(installDir, action.File.Path.Replace('/', Path.DirectorySeparatorChar));
                var blob = Path.Combine(workDir, Path.GetFileName(action.File.Blob));
                var patch = action.Patch is null
                    ? null
                    : Path.Combine(workDir, Path.GetFileName(action.Patch.Patch));
                return new DiskActionEstimate(
                    FileLength(target),
                    action.File.SizeBytes,
                    action.File.BlobBytes,
                    ExistingDownloadBytes(blob),
                    action.Patch?.PatchBytes,
                    patch is null ? 0 : ExistingDownloadBytes(patch));
            }), slackBytes);
    }

    /// <summary>
    /// Tracks the running growth of targets and the temp bytes of earlier actions, and records the
    /// highest level seen during or after each action. Example, one unpatched action with
    /// ExistingTargetBytes 100, TargetBytes 150, BlobBytes 80, ExistingBlobTempBytes 30:
    /// blobRequired is 50, the peak is 0+50+150=200, and afterwards the level is 50-30=20, so the
    /// result is 200 plus slack.
    /// </summary>
    public static long CalculateRequiredFreeBytes(
        IEnumerable<DiskActionEstimate> actions,
        long slackBytes = SafetySlackBytes)
    {
        if (slackBytes < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(slackBytes));
        }

        long transactional = 0;
        long previousBackups = 0;
        long peak = 0;
        foreach (var action in actions)
        {
            Validate(action);

            // Running target growth minus the temp bytes already counted from earlier actions.
            var existingDuringAction = checked(transactional - previousBackups);
            // Blob bytes already on disk need no new space; the floor of 0 keeps this from going
            // negative.
            var blobRequired = Math.Max(0, action.BlobBytes - action.ExistingBlobTempBytes);
            long actionPeak;
            long nextBackupBytes;
            if (action.PatchBytes is { } patchBytes)
            {
                var patchRequired = Math.Max(0, patchBytes - action.ExistingPatchTempBytes);

                // Two cases are weighed: fetching the rest of the patch beside the new target, or
                // discounting the present patch temp and fetching the rest of the blob instead.
                // The larger of the two is kept.
                var largePatchPeak = checked(existingDuringAction + patchRequired + action.TargetBytes);
                var retainedBlobPeak = checked(
                    existingDuringAction - action.ExistingPatchTempBytes + blobRequired + action.TargetBytes);
                actionPeak = Math.Max(largePatchPeak, retainedBlobPeak);
                nextBackupBytes = action.ExistingPatchTempBytes;
            }
            else
            {
                actionPeak = checked(existingDuringAction + blobRequired + action.TargetBytes);
                nextBackupBytes = action.ExistingBlobTempBytes;
            }
            peak = Math.Max(peak, actionPeak);

            // The whole new target counts during the action; the old target's size is subtracted
            // only afterwards.
            transactional = checked(transactional + action.TargetBytes - action.ExistingTargetBytes);
            previousBackups = checked(previousBackups + nextBackupBytes);

            // Also checks the level once the action has finished.
            peak = Math.Max(peak, checked(transactional - previousBackups));
        }
        // A negative peak, from an update that shrinks files, counts as 0 before the slack is
        // added.
        return checked(Math.Max(0, peak) + slackBytes);
    }

    public static long Shortfall(long requiredFreeBytes, long availableFreeBytes)
    {
        // Zero when the available space covers the requirement.
        return Math.Max(0, requiredFreeBytes - availableFreeBytes);
    }

    private static long ExistingDownloadBytes(string destinationPath)
    {
        // A finished download and its ".part" file both count.
        return checked(FileLength(destinationPath) + FileLength(destinationPath + ".part"));
    }

    private static long FileLength(string path)
    {
        try
        {
            return File.Exists(path) ? new FileInfo(path).Length : 0;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A file that vanished or cannot be read counts as no existing data.
            return 0;
        }
    }

    private static void Validate(DiskActionEstimate action)
    {
        // A null PatchBytes compares false against 0, so it passes.
        if (action.ExistingTargetBytes < 0
            || action.TargetBytes < 0
            || action.BlobBytes < 0
            || action.ExistingBlobTempBytes < 0
            || action.PatchBytes < 0
            || action.ExistingPatchTempBytes < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(action), "Disk estimate byte counts must be non-negative.");
        }
    }
}

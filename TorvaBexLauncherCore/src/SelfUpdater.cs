using System.Diagnostics;

namespace TorvaBex.Launcher.Core;

/// <summary>
/// The launcher updates itself with the same blob path it uses for the game:
/// a self-update is just "download that blob and verify its size and SHA-256".
/// The swap renames the running exe aside (a running Windows exe can be renamed but never
/// overwritten or deleted) and starts the new one in takeover mode.
/// </summary>
public sealed class SelfUpdater {
  /// <summary>File suffix for the previous executable renamed aside during the swap.</summary>
  public const string OldSuffix = ".old";

  /// <summary>Passed to the new executable on restart so it knows it was just swapped.</summary>
  public const string TakeoverArgument = "--self-update-takeover";

  private readonly BlobDownloader _downloader;
  private readonly Func<string?> _executablePath;
  private readonly Func<ProcessStartInfo, Process?> _processStarter;

  /// <param name="executablePath">
  /// The published executable path. It defaults to Environment.ProcessPath.
  /// </param>
  public SelfUpdater(BlobDownloader downloader, Func<string?>? executablePath = null, Func<ProcessStartInfo, Process?>? processStarter = null) {
    _downloader = downloader;
    // Tests can inject a path; a null result later makes the swap throw SELF_UPDATE_NO_PATH.
    _executablePath = executablePath ?? (() => CurrentExecutablePath);
    _processStarter = processStarter ?? Process.Start;
  }

  /// <summary>The path-based entry executable identity reported by .NET, or null when unavailable.</summary>
  public static string? CurrentExecutablePath => Environment.ProcessPath;

  /// <summary>True when update.json describes a strictly newer launcher. Equal or older versions
  /// are never offered: downgrades and reinstalls are out of scope for self-update.</summary>
  public static bool IsNewerAvailable(UpdateLauncher? launcher, string currentVersion) {
    return launcher is not null && SemVer.Compare(launcher.Version, currentVersion) > 0;
  }

  /// <summary>
  /// True when this process was started by <see cref="SwapAndRestartAsync"/>. The argument is the
  /// primary signal; the fallback catches a takeover that lost its command line, because running
  /// with a leftover .old file means the previous executable was just swapped aside.
  /// </summary>
  public static bool IsTakeoverStartup(IReadOnlyList<string> arguments, string? executablePath = null, Func<string, bool>? fileExists = null) {
    if (arguments.Contains(TakeoverArgument, StringComparer.Ordinal)) {
      return true;
    }

    var path = executablePath ?? CurrentExecutablePath;
    // Any leftover .old file counts as a takeover, including one that CleanupAfterRestart could
    // not delete earlier.
    if (path is not null && (fileExists ?? File.Exists)(path + OldSuffix)) {
      return true;
    }

    return false;
  }

  /// <summary>
  /// Deletes a leftover previous-version executable, if any. Called at startup before anything else
  /// runs. If removal is still impossible the IO or access error is swallowed.
  /// </summary>
  public static void CleanupAfterRestart() {
    var executablePath = CurrentExecutablePath;
    if (executablePath is null) {
      return;
    }

    var oldPath = executablePath + OldSuffix;
    try {
      if (File.Exists(oldPath)) {
        File.Delete(oldPath);
      }
    } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) {
      // Still locked (a running exe is denied deletion) or gone already; the next restart retries.
    }
  }

  /// <summary>
  /// Downloads the new executable, swaps it over the running exe, and starts it detached in
  /// takeover mode. The caller must call <see cref="Environment.Exit"/> when this returns
  /// normally. If the new executable cannot be started, the previous one is restored and a
  /// <see cref="LauncherException"/> is thrown.
  ///
  /// Swap order: download to <c>exe.new</c> (fully verified first), move the current exe to
  /// <c>exe.old</c>, move <c>exe.new</c> into place, start it. Each step is reversible.
  /// </summary>
  public async Task SwapAndRestartAsync(UpdateLauncher launcher, CancellationToken cancellationToken = default, Action<long, long>? onProgress = null) {
    var executablePath = _executablePath()
      ?? throw new LauncherException("SELF_UPDATE_NO_PATH", "Cannot determine the running executable path.");
    // The download goes to a sibling path so the later moves stay within the same folder.
    var downloadPath = executablePath + ".new";

    // Verifies size + SHA-256 of exactly the bytes that will run. A failure here aborts before a
    // single byte of the installed launcher has been touched.
    await _downloader
      .DownloadAsync(launcher.Url, downloadPath, launcher.SizeBytes, launcher.Sha256, cancellationToken, onProgress)
      .ConfigureAwait(false);

    var oldPath = executablePath + OldSuffix;
    // Clears any leftover from an earlier swap, since File.Move throws when the destination
    // exists; deleting a missing file does not throw.
    File.Delete(oldPath);
    // Renaming the running exe aside is allowed where overwriting it is not, which frees the path
    // for the new build.
    File.Move(executablePath, oldPath);
    try {
      File.Move(downloadPath, executablePath);
    } catch {
      // If the new file cannot be moved in, the previous exe is moved back so the path is never
      // left empty.
      File.Move(oldPath, executablePath);
      throw;
    }

    try {
      // The process is started through the shell, separate from this one, so it keeps running
      // after the caller exits.
      var startInfo = new ProcessStartInfo(executablePath) { UseShellExecute = true };
      startInfo.ArgumentList.Add(TakeoverArgument);
      // A null process counts as a failed start, so it takes the same rollback path as an
      // exception.
      if (_processStarter(startInfo) is null) {
        throw new InvalidOperationException("Process.Start returned null.");
      }
    } catch (Exception startFailure) {
      // An updated launcher that cannot start must not remain as the installed exe: put the
      // previous one back and surface the original failure.
      try {
        // The updated exe is deleted first so the move back of the previous one does not hit an
        // existing destination.
        File.Delete(executablePath);
        File.Move(oldPath, executablePath);
      } catch (Exception rollbackFailure) {
        // Both failures are kept together because the installed launcher may now be missing or
        // half restored.
        throw new LauncherException(
          "SELF_UPDATE_ROLLBACK_FAILED",
          "The updated launcher could not start and the previous executable could not be restored.",
          new AggregateException(startFailure, rollbackFailure));
      }

      throw new LauncherException("SELF_UPDATE_RESTART_FAILED", "The updated launcher could not start; the previous executable was restored.", startFailure);
    }
  }
}

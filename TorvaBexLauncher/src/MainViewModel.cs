/*
 * Drives the single launcher window. On start it cleans up after a self-restart, then fetches and
 * signature-checks the update description, and from that it either swaps in a newer launcher,
 * reports a first install, outdated or ready game, or runs an update plan. Each long operation
 * runs inside RunExclusiveAsync, which holds one operation gate so that operations never overlap,
 * and the gate's state also feeds the commands' enabled checks. Each state change ends in
 * ApplyStateText, which turns the state into texts, button, progress and taskbar values and raises
 * change events for all bound properties. Network failures start a countdown with growing waits
 * that ends in a new check, and Pause cancels the running update, which then lands in Paused.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Shell;
using TorvaBex.Launcher.Core;

namespace TorvaBex.Launcher;

/// <summary>
/// Launcher state machine for the single launcher window.
/// </summary>
public sealed class MainViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Free space kept in reserve beyond what a plan needs, passed to every disk estimate in this
    /// class.
    /// </summary>
    private const long DiskReserveBytes = DiskSpaceEstimator.SafetySlackBytes;

    /// <summary>
    /// One client is shared by the update fetch, the game downloads and the self-update, and each
    /// request gives up after 30 seconds.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Loaded once at construction, this holds the language, the install directory and the endpoint
    /// overrides; SetLanguage and ChangeInstallDir save it back.
    /// </summary>
    private readonly LauncherConfig _config = LauncherConfig.Load();
    /// <summary>
    /// Reset at the start of each update run from _transferredAtPause, and sampled only during the
    /// download phase.
    /// </summary>
    private readonly SpeedEstimator _speed = new();
    /// <summary>
    /// Held by RunExclusiveAsync for the length of one operation; while it is active, most commands
    /// are disabled.
    /// </summary>
    private readonly LauncherOperationGate _operationGate = new();

    /// <summary>
    /// Result of the last successful fetch and null until one succeeds; a fetch that throws leaves
    /// the earlier value in place. While it is null, RunUpdateAsync runs a check instead and
    /// PlayAsync does nothing.
    /// </summary>
    private UpdateClient.VerifiedUpdate? _verified;
    /// <summary>
    /// Created for each RunUpdateAsync run and cleared in its finally block; Pause cancels it.
    /// </summary>
    private CancellationTokenSource? _workCts;
    /// <summary>
    /// Set only while a network-error countdown runs, so the primary button can end the wait early.
    /// </summary>
    private TaskCompletionSource<bool>? _retryNowSignal;
    /// <summary>
    /// Length of the next network-error countdown. It doubles after each use up to 120, giving 12,
    /// 24, 48, 96, 120, 120, and goes back to 12 after a fetch succeeds.
    /// </summary>
    private int _retrySeconds = 12;
    /// <summary>
    /// Bytes transferred at the last progress report. It is shown by the Paused and NetworkError
    /// texts, seeds the speed estimate when work resumes, and returns to 0 after a finished update.
    /// </summary>
    private long _transferredAtPause;

    public event PropertyChangedEventHandler? PropertyChanged;
    public event Action<string, string>? ReadyToastRequested;       // title, body
    public event Action? MinimizeToTrayRequested;
    public event Action? RestoreRequested;
    public event Action? SelfUpdateExitRequested;

    public L10n L => L10n.Instance;

    public static string LauncherVersion => LauncherBuildInfo.Version;

    // --- state & UI values ---
    private LauncherState _state;
    private string? _stateExtra;                                    // {0} parameter for the current state text
    public string Line1 { get; private set; } = "";
    public string Line2 { get; private set; } = "";
    public string ButtonText { get; private set; } = "";
    public bool ButtonEnabled { get; private set; }
    public bool ButtonIsAccent { get; private set; }
    public bool ProgressVisible { get; private set; }
    public bool ProgressIsError { get; private set; }
    public double ProgressValue { get; private set; }
    public bool PauseVisible => State is LauncherState.Downloading or LauncherState.Installing;
    public bool ResumeVisible => State == LauncherState.Paused;
    public TaskbarItemProgressState TaskbarState { get; private set; }
    public double TaskbarValue { get; private set; }

    public bool IsBusy => State is LauncherState.Checking or LauncherState.Downloading or LauncherState.Installing;
    /// <summary>
    /// `is ... or ...` binds tighter than `&amp;&amp;`, so repair needs both a free gate and a
    /// state of Ready or Outdated.
    /// </summary>
    public bool CanRepair => !_operationGate.IsActive && State is LauncherState.Ready or LauncherState.Outdated;
    public bool CanChangeInstallDir => !_operationGate.IsActive && State != LauncherState.Playing;
    /// <summary>
    /// Queries the file system on every read, so each RaiseAll picks up a directory that was just
    /// created or removed.
    /// </summary>
    public bool CanOpenInstallDir => Directory.Exists(InstallDir);

    // --- commands ---
    public RelayCommand PrimaryCommand { get; }
    public RelayCommand PauseResumeCommand { get; }
    public RelayCommand RepairCommand { get; }
    public RelayCommand OpenFolderCommand { get; }
    public RelayCommand ViewLogCommand { get; }
    public RelayCommand SetLanguageCommand { get; }

    public MainViewModel()
    {
        L.Language = _config.Language;
        // While the gate is held, the primary button stays usable only in Playing, where it
        // minimizes, and in NetworkError, where it skips the countdown that runs inside the gated
        // operation.
        PrimaryCommand = new RelayCommand(OnPrimaryCommand, () => ButtonEnabled && (
            State == LauncherState.Playing || State == LauncherState.NetworkError || !_operationGate.IsActive));
        // Pause must work while the gate is held, because the update it cancels runs inside the
        // gate; Resume starts a new operation and so needs the gate free.
        PauseResumeCommand = new RelayCommand(OnPauseResume, () => PauseVisible ||
            (!_operationGate.IsActive && ResumeVisible));
        // Fire-and-forget: RunExclusiveAsync returns at once if another operation holds the gate.
        RepairCommand = new RelayCommand(() => _ = RunExclusiveAsync(() => RunUpdateAsync(repair: true)),
            () => CanRepair);
        OpenFolderCommand = new RelayCommand(OpenFolder, () => CanOpenInstallDir);
        ViewLogCommand = new RelayCommand(() => TryStart(Log.LogPath));
        SetLanguageCommand = new RelayCommand(() => { });
    }

    /// <summary>
    /// Read again on each access, so a changed directory applies to the next operation.
    /// </summary>
    public string InstallDir => _config.InstallDir ?? LauncherConfig.DefaultInstallDir;

    public LauncherState State
    {
        get => _state;
        private set
        {
            _state = value;
            Refresh();
        }
    }

    /// <summary>
    /// Re-renders the current state's texts in the new language. During Downloading or Installing
    /// the second line keeps its old text until the next progress report rebuilds it.
    /// </summary>
    public void SetLanguage(string language)
    {
        L.Language = language;
        _config.Language = language;
        _config.Save();
        ApplyStateText();
    }

    // =====================================================================================
    //                                   state transitions
    // =====================================================================================
    public async Task StartAsync()
    {
        SelfUpdater.CleanupAfterRestart();
        await RunExclusiveAsync(CheckAsync);
    }

    private async Task CheckAsync()
    {
        // Captured once so that a directory change during the awaits cannot mix two locations in
        // one check.
        var installDir = InstallDir;
        SetState(LauncherState.Checking);
        try
        {
            // The fetch throws when the data fails verification. Such failures, unless classified
            // as network failures, end in UpdateError and wait for the user to retry.
            var verifier = new SignatureVerifier(EmbeddedAssets.ReleasePublicKeyPem());
            var client = new UpdateClient(_http, verifier, _config.UpdateJsonUrl ?? Endpoints.UpdateJsonUrl);
            _verified = await client.FetchAsync();
            _retrySeconds = 12; // reset the backoff on success
        }
        catch (Exception ex) when (IsNetworkFailure(ex))
        {
            // The countdown ends in another CheckAsync, so network failures retry themselves while
            // other failures wait for the user.
            Log.Write($"check failed: {ex}");
            await EnterNetworkErrorAsync();
            return;
        }
        catch (Exception ex)
        {
            Log.Write($"update verification failed: {ex}");
            SetState(LauncherState.UpdateError);
            return;
        }

        // A newer launcher takes priority over the game, because this launcher is not trusted to
        // evaluate the game target; a successful swap shuts the application down.
        if (SelfUpdater.IsNewerAvailable(_verified.Update.Launcher, LauncherVersion))
        {
            Log.Write("self-update to " + _verified.Update.Launcher.Version);
            try
            {
                // Uses the default cancellation token, so the swap cannot be paused.
                await new SelfUpdater(new BlobDownloader(_http), null, null)
                    .SwapAndRestartAsync(_verified.Update.Launcher, default);
                // Raised before Shutdown so that listeners can act while the application is still
                // running.
                SelfUpdateExitRequested?.Invoke();
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                Log.Write($"self-update failed; current launcher cannot evaluate the signed game target safely: {ex}");
                SetState(LauncherState.UpdateError);
            }
        }
        else
        {
            var manifest = _verified.Manifest;
            InstallState? installed;
            string executable;
            // A bad or inaccessible install directory makes loading or path building throw; those
            // errors become InstallError rather than UpdateError.
            try
            {
                installed = await InstallState.LoadAsync(installDir);
                executable = Path.Combine(installDir, manifest.ExeName);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                Log.Write($"install location check failed: {ex}");
                SetState(LauncherState.InstallError);
                return;
            }
            // FirstInstall only when there is neither recorded install state nor an executable. An
            // executable without state counts as version 0.0.0 and takes the update path.
            if (installed is null && !File.Exists(executable))
            {
                _installedVersion = "0.0.0";
                SetState(LauncherState.FirstInstall);
                return;
            }

            // Example, if IsExactTarget rejects each pair: installed 1.2.0, target 1.4.0, minimum
            // supported 1.3.0 gives Outdated and waits for the user. Installed 1.3.5 starts the
            // update at once, and so does an installed version newer than the target.
            _installedVersion = installed?.Version ?? "0.0.0";
            var comparison = SemVer.Compare(_installedVersion, manifest.Version);
            if (!SemVer.IsExactTarget(_installedVersion, manifest.Version))
            {
                if (comparison < 0 && SemVer.Compare(_installedVersion, _verified.Update.Game.MinSupportedVersion) < 0)
                {
                    SetState(LauncherState.Outdated);
                    return;
                }

                // Called directly, because RunExclusiveAsync would return at once while this check
                // already holds the gate.
                await RunUpdateAsync(false);
                return;
            }

            SetState(LauncherState.Ready);
        }
    }

    /// <summary>
    /// Every install-type state runs a non-repair update, and both error states run a fresh check.
    /// </summary>
    private async Task OnPrimaryAsync()
    {
        switch (State)
        {
            case LauncherState.FirstInstall:
            case LauncherState.Outdated:
                await RunUpdateAsync(false);
                break;
            case LauncherState.NetworkError:
            case LauncherState.UpdateError:
                await CheckAsync();
                break;
            case LauncherState.InstallError:
            case LauncherState.DiskFull:
                await RunUpdateAsync(false);
                break;
            case LauncherState.Ready:
                await PlayAsync();
                break;
            case LauncherState.Playing:
                MinimizeToTrayRequested?.Invoke();
                break;
        }
    }

    private void OnPrimaryCommand()
    {
        // Playing and an active network countdown are handled before the gate, because the gate is
        // already held in both cases.
        if (State == LauncherState.Playing)
        {
            MinimizeToTrayRequested?.Invoke();
            return;
        }

        if (State == LauncherState.NetworkError && _operationGate.IsActive)
        {
            // TrySetResult makes extra clicks harmless once the wait has been ended.
            _retryNowSignal?.TrySetResult(true);
            return;
        }

        _ = RunExclusiveAsync(OnPrimaryAsync);
    }

    private void OnPauseResume()
    {
        if (State is LauncherState.Downloading or LauncherState.Installing)
        {
            // Only cancels the token; RunUpdateAsync catches the cancellation and sets Paused.
            _workCts?.Cancel();
            return;
        }

        if (State == LauncherState.Paused)
            _ = RunExclusiveAsync(() => RunUpdateAsync(false));
    }

    private async Task RunUpdateAsync(bool repair)
    {
        var installDir = InstallDir;
        UpdatePlan? lastPlan = null;
        // Without verified data there is nothing to plan, so a check runs instead, and that check
        // may start an update itself.
        if (_verified is null)
        {
            await CheckAsync();
            return;
        }
        var manifest = _verified.Manifest;
        // Created before the first await, so a Pause during planning already cancels this run.
        _workCts = new CancellationTokenSource();
        var token = _workCts.Token;
        try
        {
            SetState(LauncherState.Checking);
            Directory.CreateDirectory(installDir);
            // Raised again after the directory exists, so that CanOpenInstallDir turns true.
            RaiseAll();

            var engine = new UpdateEngine(new BlobDownloader(_http), _config.StorageBase ?? Endpoints.StorageBase);
            var currentState = await InstallState.LoadAsync(installDir, token);
            var plan = await engine.PlanAsync(installDir, manifest, _verified.Update, currentState,
                repair, token);
            lastPlan = plan;
            UpdateEngine.CleanupNonResumableStaging(installDir);
            var required = DiskSpaceEstimator.RequiredFreeBytes(installDir, plan, DiskReserveBytes);
            var available = AvailableFreeBytes(installDir);
            // Example: 5 GB required and 3 GB free stops the run before any download, showing the
            // shortfall that Shortfall computes.
            if (available < required)
            {
                SetState(LauncherState.DiskFull, Format.Bytes(DiskSpaceEstimator.Shortfall(required, available)));
                return;
            }
            // A repair in which every action is Keep has nothing to do; the extra text replaces
            // the usual Ready subtitle.
            if (repair && plan.Actions.All(a => a.Kind == FileActionKind.Keep))
            {
                SetState(LauncherState.Ready, L["repair.done"]);
                return;
            }

            // Seeded with the bytes from a paused run, so a resumed download does not count those
            // bytes as new speed.
            _speed.Reset(_transferredAtPause);
            // Progress<T> posts its callback to the context captured here, so the UI updates
            // happen on the thread that started the run.
            var progress = new Progress<UpdateProgress>(p =>
            {
                var phase = p.Phase == "download" ? LauncherState.Downloading : LauncherState.Installing;
                if (phase == LauncherState.Downloading)
                    _speed.Sample(p.TransferredBytes);
                // 250 of 1000 work bytes gives 0.25, and a total of zero gives 0, which avoids a
                // division by zero.
                var fraction = p.TotalWorkBytes > 0 ? (double)p.DoneWorkBytes / p.TotalWorkBytes : 0;
                UpdateProgressUi(phase, fraction, p);
            });

            SetState(LauncherState.Downloading);
            await engine.ExecuteAsync(installDir, manifest, plan, token, progress);
            // Cleared so that the next run starts its speed estimate and texts from zero.
            _transferredAtPause = 0;
            SetState(LauncherState.Ready);
            ReadyToastRequested?.Invoke(L["toast.ready"], L.F("toast.readyBody", manifest.Version));
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // The filter counts only cancellation of this run's own token as a pause; other
            // cancellations fall through to the network-failure check.
            SetState(LauncherState.Paused);
        }
        catch (Exception ex) when (DiskFullDetector.IsDiskFull(ex))
        {
            Log.Write($"update stopped because the disk is full: {ex}");
            // If the disk fills during planning, before any plan exists, the shortfall is based on
            // the reserve alone.
            var required = lastPlan is null ? DiskReserveBytes
                : DiskSpaceEstimator.RequiredFreeBytes(installDir, lastPlan, DiskReserveBytes);
            var available = AvailableFreeBytes(installDir);
            SetState(LauncherState.DiskFull, Format.Bytes(DiskSpaceEstimator.Shortfall(required, available)));
        }
        catch (Exception ex) when (IsNetworkFailure(ex))
        {
            Log.Write($"update failed: {ex}");
            await EnterNetworkErrorAsync();
        }
        catch (Exception ex)
        {
            // Anything that is not a network failure and not a full disk is a local I/O or
            // verification failure while installing the verified update.
            Log.Write($"install failed: {ex}");
            SetState(LauncherState.InstallError);
        }
        finally
        {
            // Cleared so that a Pause after the run has ended finds nothing to cancel.
            _workCts?.Dispose();
            _workCts = null;
        }
    }

    private async Task PlayAsync()
    {
        if (_verified is null)
            return;
        var installDir = InstallDir;
        var executable = Path.Combine(installDir, _verified.Manifest.ExeName);
        System.Diagnostics.Process? process;
        try
        {
            process = System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(executable)
                {
                    WorkingDirectory = installDir,
                    UseShellExecute = true
                });
        }
        catch (Exception ex)
        {
            Log.Write($"launch failed: {ex}");
            // Any launch error, not only a missing file, starts a repair run.
            await RunUpdateAsync(true); // exe missing → immediate self-repair
            return;
        }
        // A shell start can return no process object; the state then stays as it was.
        if (process is null)
            return;
        // Disposed when this method ends, so each launch releases its process handle.
        using var gameProcess = process;
        // Playing keeps the primary button usable even though the gate stays held until this
        // method ends.
        SetState(LauncherState.Playing);
        await Task.Delay(TimeSpan.FromSeconds(10)); // grace period before minimizing to tray
        // Minimize only after the game has had a moment to come up; if it already exited,
        // skip the tray and move on to the next check.
        if (!process.HasExited)
        {
            MinimizeToTrayRequested?.Invoke();
            try
            {
                await process.WaitForExitAsync();
            }
            catch (Exception ex)
            {
                Log.Write($"wait for game exit: {ex}");
            }
        }

        // After the game exits, the window comes back and a new check picks up any release
        // published while the game was running.
        RestoreRequested?.Invoke();
        await CheckAsync();
    }

    private async Task EnterNetworkErrorAsync()
    {
        var seconds = _retrySeconds;
        // Example: waits of 12, 24, 48 and 96 seconds, then 120 for every later failure.
        _retrySeconds = Math.Min(_retrySeconds * 2, 120);
        // Asynchronous continuations keep the click handler's TrySetResult from running the rest
        // of this loop inline.
        var retryNow = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _retryNowSignal = retryNow;
        try
        {
            for (var remaining = seconds; remaining > 0; remaining--)
            {
                // Re-setting the state every second refreshes the countdown shown in the second
                // line.
                SetState(LauncherState.NetworkError, remaining.ToString());
                var finished = await Task.WhenAny(Task.Delay(TimeSpan.FromSeconds(1)), retryNow.Task);
                if (finished == retryNow.Task)
                    break;
                // If something else changed the state, the countdown stops without a new check.
                if (State != LauncherState.NetworkError)
                    return;
            }
        }
        finally
        {
            // Cleared only if no newer countdown has replaced the signal.
            if (ReferenceEquals(_retryNowSignal, retryNow))
                _retryNowSignal = null;
        }
        // Reached both when the countdown ends and when the user retries; a new failure nests
        // another countdown, with the gate held throughout.
        await CheckAsync();
    }

    private static bool IsNetworkFailure(Exception exception)
    {
        // Walks the whole inner-exception chain, so a wrapped HTTP error or timeout still counts
        // as a network failure.
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (current is HttpRequestException or TaskCanceledException or TimeoutException)
                return true;
            if (current is LauncherException { Code: var code }
                && (code.StartsWith("DOWNLOAD_", StringComparison.Ordinal)
                    || code == "UPDATE_FETCH_FAILED"))
                return true;
        }
        return false;
    }

    // =====================================================================================
    //                               updating a field (UI thread)
    // =====================================================================================
    private void UpdateProgressUi(LauncherState phase, double fraction, UpdateProgress p)
    {
        // Sets the field directly instead of calling SetState, because this method builds its own
        // texts.
        _state = phase;
        // The bar never moves back: from 0.40, a report of 0.35 keeps 0.40. The value is reset
        // only in FirstInstall, Ready, Outdated and Playing, so a resumed run continues from where
        // the bar stood.
        ProgressValue = Math.Max(ProgressValue, Math.Clamp(fraction, 0, 1));
        ProgressVisible = true;
        ProgressIsError = false;
        TaskbarState = TaskbarItemProgressState.Normal;
        TaskbarValue = ProgressValue;

        var remaining = p.TotalTransferBytes - p.TransferredBytes;
        _transferredAtPause = p.TransferredBytes;
        // Progress is reported only inside RunUpdateAsync, which returns early while _verified is
        // null.
        Line1 = L.F(phase == LauncherState.Installing ? "state.installing" : "state.downloading", _verified!.Manifest.Version);
        Line2 = phase == LauncherState.Installing
            ? L.F("state.installing.sub", Math.Floor(ProgressValue * 100), Path.GetFileName(p.CurrentFile ?? ""))
            : L.F("state.downloading.sub", Format.Bytes(Math.Max(0, remaining)), _speed.EtaText(Math.Max(0, remaining), L));
        // The button shows Play but stays disabled while work runs.
        ButtonText = L["btn.play"];
        ButtonEnabled = false;
        ButtonIsAccent = false;
        RaiseAll();
    }

    private void SetState(LauncherState state, string? extra = null)
    {
        _state = state;
        // Cleared whenever no extra is given, so old countdown or shortfall text never carries
        // into the next state.
        _stateExtra = extra;
        ApplyStateText();
    }

    private void ApplyStateText()
    {
        var version = _verified?.Manifest.Version ?? "";
        (string l1, string l2, string button, bool enabled, bool accent, bool progress, bool error) = State switch
        {
            LauncherState.Checking => (L["state.checking"], "", L["btn.play"], false, false, false, false),
            LauncherState.FirstInstall => (L.F("state.firstInstall", version, Format.Bytes(FreshDownloadBytes(_verified?.Manifest))),
                L.F("state.firstInstall.sub", Format.Bytes(FreshRequiredFreeBytes(_verified?.Manifest)),
                    DriveLabel(), Format.Bytes(FreeBytes())),
                L["btn.install"], true, true, false, false),
            LauncherState.Downloading => (L.F("state.downloading", version), Line2, L["btn.play"], false, false, true, false),
            LauncherState.Installing => (L.F("state.installing", version), Line2, L["btn.play"], false, false, true, false),
            LauncherState.Paused => (L["state.paused"], L.F("state.paused.sub", Format.Bytes(_transferredAtPause)),
                L["btn.resume"], true, true, true, false),
            LauncherState.Ready => (L["state.ready"],
                _stateExtra ?? L.F("state.ready.sub", version, _verified?.Manifest.GeneratedAt.Split('T')[0] ?? ""),
                L["btn.play"], true, true, false, false),
            LauncherState.Outdated => (L["state.outdated"], L.F("state.outdated.sub", _installedVersion),
                L["btn.update"], true, true, false, false),
            LauncherState.NetworkError => (L["state.netError"],
                L.F("state.netError.sub", Format.Bytes(_transferredAtPause), _stateExtra ?? "?"),
                L["btn.retry"], true, true, ProgressValue > 0, true),
            LauncherState.UpdateError => (L["state.updateError"], L["state.updateError.sub"],
                L["btn.retry"], true, false, false, true),
            LauncherState.InstallError => (L["state.installError"], L["state.installError.sub"],
                L["btn.retry"], true, false, ProgressValue > 0, true),
            LauncherState.DiskFull => (L.F("state.diskFull", _stateExtra ?? "?", DriveLabel()),
                L["state.diskFull.sub"], L["btn.recheck"], true, false, false, false),
            LauncherState.Playing => (L["state.playing"], L["state.playing.sub"],
                L["btn.minimize"], true, false, false, false),
            _ => (Line1, Line2, ButtonText, ButtonEnabled, ButtonIsAccent, ProgressVisible, ProgressIsError),
        };
        Line1 = l1;
        Line2 = l2;
        ButtonText = button;
        ButtonEnabled = enabled;
        ButtonIsAccent = accent;
        ProgressVisible = progress;
        ProgressIsError = error;
        // Reset only in these states; Paused and the error states keep the value so the bar shows
        // how far the run got.
        if (State is LauncherState.FirstInstall or LauncherState.Ready or LauncherState.Outdated or LauncherState.Playing)
            ProgressValue = 0;
        TaskbarState = State switch
        {
            LauncherState.Downloading or LauncherState.Installing => TaskbarItemProgressState.Normal,
            LauncherState.Paused => TaskbarItemProgressState.Paused,
            LauncherState.NetworkError or LauncherState.UpdateError or LauncherState.InstallError => TaskbarItemProgressState.Error,
            _ => TaskbarItemProgressState.None,
        };
        TaskbarValue = ProgressValue;
        RaiseAll();
    }

    /// <summary>
    /// Set by CheckAsync and shown in the Outdated text.
    /// </summary>
    private string _installedVersion = "0.0.0";
    private string DriveLabel()
    {
        // Drops the trailing separator from the root, so C:\ becomes C:, and gives "?" when the
        // path cannot be resolved.
        try { return Path.GetPathRoot(Path.GetFullPath(InstallDir))?.TrimEnd('\\') ?? "?"; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { return "?"; }
    }

    private long FreeBytes() => AvailableFreeBytes(InstallDir);

    private static long FreshDownloadBytes(GameManifest? manifest)
        => manifest?.Files.Sum(file => file.BlobBytes) ?? 0;

    /// <summary>
    /// Builds one estimate per manifest file from its SizeBytes and BlobBytes, plus the reserve.
    /// </summary>
    private static long FreshRequiredFreeBytes(GameManifest? manifest)
        => manifest is null
            ? 0
            : DiskSpaceEstimator.CalculateRequiredFreeBytes(
                manifest.Files.Select(file => new DiskActionEstimate(0, file.SizeBytes, file.BlobBytes)),
                DiskReserveBytes);

    /// <summary>Free bytes on the volume hosting installDir; 0 when unreadable (volume gone,
    /// relative path, inaccessible).</summary>
    private static long AvailableFreeBytes(string installDir)
    {
        try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(installDir))!).AvailableFreeSpace; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { return 0; }
    }

    public bool ChangeInstallDir(string newDir)
    {
        // Refused while Playing or while any operation holds the gate.
        if (!CanChangeInstallDir) return false;
        var previousDir = _config.InstallDir;
        try
        {
            // Stored as a full path. If saving fails, the previous value, which may be null and so
            // mean the default directory, is restored in memory.
            _config.InstallDir = Path.GetFullPath(newDir);
            _config.Save();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            _config.InstallDir = previousDir;
            Log.Write($"change install directory failed: {ex}");
            SetState(LauncherState.InstallError);
            return false;
        }
        RaiseAll();
        // The gate was free when the change was allowed, so this check normally starts.
        _ = RunExclusiveAsync(CheckAsync);          // cheap recheck at the new location
        return true;
    }

    private void OpenFolder()
    {
        if (Directory.Exists(InstallDir)) TryStart(InstallDir);
    }

    private static void TryStart(string target)
    {
        // Shell execution opens the target with its default handler, and failures are only logged.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute = true }); }
        catch (Exception ex) { Log.Write($"open '{target}' failed: {ex}"); }
    }

    private async Task RunExclusiveAsync(Func<Task> operation)
    {
        // Returns silently when busy, so a second click while an operation runs is ignored.
        if (!_operationGate.TryEnter(out var reservation))
            return;

        // Refreshed on entry and again in finally, so the commands' enabled checks see the gate
        // change.
        Refresh();
        try
        {
            await operation();
        }
        finally
        {
            // TryEnter returned true, so the reservation is set.
            reservation!.Dispose();
            Refresh();
        }
    }

    private void Refresh() => ApplyStateText();

    private void RaiseAll()
    {
        // Includes the derived properties, whose values depend on the state and the gate, so
        // bindings read them again.
        foreach (var name in new[] { nameof(State), nameof(Line1), nameof(Line2), nameof(ButtonText),
            nameof(ButtonEnabled), nameof(ButtonIsAccent), nameof(ProgressVisible), nameof(ProgressIsError),
            nameof(ProgressValue), nameof(TaskbarState), nameof(TaskbarValue), nameof(PauseVisible),
            nameof(ResumeVisible), nameof(IsBusy), nameof(CanRepair), nameof(CanChangeInstallDir),
            nameof(CanOpenInstallDir), nameof(InstallDir) })
            Raise(name);
        // Commands read their enabled checks again after each state change.
        PrimaryCommand.Refresh();
        PauseResumeCommand.Refresh();
        RepairCommand.Refresh();
        OpenFolderCommand.Refresh();
    }

    private void Raise([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

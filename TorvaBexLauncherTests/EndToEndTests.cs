/*
 * Each test hosts a release through StorageStandIn on a free loopback port, writes game trees into
 * temp directories and runs the core against them. PlanAsync performs every step before execution
 * and returns the engine, manifest and plan separately. A test can therefore change the disk or
 * cancel between planning and ExecuteAsync. AssertInstalled then compares the install with the
 * source tree byte for byte. The tests cover verification failure codes, first install, patching
 * with blob fallback, repair scans, resuming a paused download and the launcher's self-update with
 * rollback.
 */
using System.Diagnostics;
using System.Text;
using Microsoft.AspNetCore.Builder;
using TorvaBex.Launcher.Core;
using TorvaBex.Launcher.StorageServer;

namespace TorvaBex.Launcher.Tests;

/// <summary>
/// The launcher's jobs against the storage stand-in on 127.0.0.1, driving the core in the order
/// MainViewModel does: fetch and verify, load the install state, plan, clean staging, size the disk,
/// execute.
/// </summary>
public class EndToEndTests
{
    /// <summary>
    /// One HttpClient is shared by every client, downloader and test in this class.
    /// </summary>
    private static readonly HttpClient Http = new();

    /// <summary>
    /// Disposing stops the hosted web app, which is why every test holds the server in an await
    /// using.
    /// </summary>
    private sealed record Server(WebApplication App, string StorageBase, string Root) : IAsyncDisposable
    {
        public string UpdateJsonUrl => StorageBase + "site/update.json";

        public ValueTask DisposeAsync() => App.DisposeAsync();
    }

    /// <summary>
    /// Keeps every report in arrival order and can react to each one as it comes, which the pause
    /// test uses to cancel mid-download.
    /// </summary>
    private sealed class Recorder(Action<UpdateProgress>? onReport = null) : IProgress<UpdateProgress>
    {
        public List<UpdateProgress> Reports { get; } = [];

        public void Report(UpdateProgress value)
        {
            Reports.Add(value);
            onReport?.Invoke(value);
        }
    }

    private static async Task<Server> ServeAsync(params string[] args)
    {
        // Port 0 lets the OS pick a free port. StartAsync returns the base URL to fetch from and
        // the on-disk root, which tests edit to tamper with a published release.
        var (app, storageBase, root) = await StorageStandIn.StartAsync([.. args, "--urls", "http://127.0.0.1:0"]);
        return new Server(app, storageBase, root);
    }

    private static string NewDir() => Directory.CreateTempSubdirectory("torvabex-test-").FullName;

    private static byte[] Text(string text) => Encoding.UTF8.GetBytes(text);

    /// <summary>
    /// Writes each (path, bytes) pair under a fresh temp directory, creating subfolders as needed,
    /// and returns that directory for use as --game.
    /// </summary>
    private static string Game(params (string Path, byte[] Bytes)[] files)
    {
        var dir = NewDir();
        foreach (var (path, bytes) in files)
        {
            var full = Path.Combine(dir, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllBytes(full, bytes);
        }
        return dir;
    }

    /// <summary>
    /// The verifier trusts only the public key in release-signing-public.pem next to the test
    /// assembly.
    /// </summary>
    private static UpdateClient Client(string updateJsonUrl) => new(
        Http,
        new SignatureVerifier(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "release-signing-public.pem"))),
        updateJsonUrl);

    private static async Task<(UpdateEngine Engine, GameManifest Manifest, UpdatePlan Plan)> PlanAsync(
        Server server, string installDir, bool repair = false)
    {
        var verified = await Client(server.UpdateJsonUrl).FetchAsync();
        var engine = new UpdateEngine(new BlobDownloader(Http), server.StorageBase);
        var state = await InstallState.LoadAsync(installDir);
        var plan = await engine.PlanAsync(installDir, verified.Manifest, verified.Update, state, repair);
        // Staging cleanup runs after planning on every call, yet the pause test shows that a
        // resumable .part file survives it.
        UpdateEngine.CleanupNonResumableStaging(installDir);
        // Whatever the plan, the required free space is never below the safety slack.
        Assert.True(DiskSpaceEstimator.RequiredFreeBytes(installDir, plan) >= DiskSpaceEstimator.SafetySlackBytes);
        return (engine, verified.Manifest, plan);
    }

    private static async Task<UpdatePlan> InstallAsync(Server server, string installDir, IProgress<UpdateProgress>? progress = null)
    {
        var (engine, manifest, plan) = await PlanAsync(server, installDir);
        await engine.ExecuteAsync(installDir, manifest, plan, default, progress);
        return plan;
    }

    /// <summary>
    /// Only files under the game tree are enumerated, so extra files in the install directory, such
    /// as the saved install state, do not fail the check.
    /// </summary>
    private static void AssertInstalled(string game, string installDir)
    {
        foreach (var file in Directory.GetFiles(game, "*", SearchOption.AllDirectories))
        {
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(installDir, Path.GetRelativePath(game, file))));
        }
    }

    [Fact]
    public async Task CheckFetchesAVerifiedReleaseAndRefusesATamperedOne()
    {
        await using var server = await ServeAsync(
            "--game", Game(("Game.exe", Text("exe"))), "--version", "1.2.0", "--exe", "Game.exe", "--min-version", "1.0.0");

        var verified = await Client(server.UpdateJsonUrl).FetchAsync();
        Assert.Equal("1.2.0", verified.Manifest.Version);
        Assert.Equal("1.0.0", verified.Update.Game.MinSupportedVersion);
        Assert.Equal("Game.exe", verified.Manifest.ExeName);

        async Task<string> FailureCodeAsync(string url) =>
            (await Assert.ThrowsAsync<LauncherException>(() => Client(url).FetchAsync())).Code;
        // A missing file gives a non-success status, which surfaces as UPDATE_FETCH_FAILED.
        Assert.Equal("UPDATE_FETCH_FAILED", await FailureCodeAsync(server.StorageBase + "site/missing.json"));

        // Appending a space changes the manifest's bytes but not the signed hash in update.json,
        // so the hash check fails.
        await File.AppendAllTextAsync(Path.Combine(server.Root, "builds", "1.2.0", "manifest.json"), " ");
        Assert.Equal("UPDATE_MANIFEST_HASH_MISMATCH", await FailureCodeAsync(server.UpdateJsonUrl));

        var updatePath = Path.Combine(server.Root, "site", "update.json");
        var bytes = await File.ReadAllBytesAsync(updatePath);
        // Flips a bit of update.json while the manifest is still tampered. The signature is
        // checked before the manifest is fetched, so the signing code is the one reported.
        bytes[20] ^= 1;
        await File.WriteAllBytesAsync(updatePath, bytes);
        Assert.Equal("SIGNING_SIGNATURE_REJECTED", await FailureCodeAsync(server.UpdateJsonUrl));
    }

    [Fact]
    public async Task FirstInstallWritesEveryFileAndTheState()
    {
        var game = Game(("Game.exe", Text("game exe")), ("Game_Data/level0.pak", Text("level zero")), ("readme.txt", Text("hi")));
        await using var server = await ServeAsync("--game", game, "--version", "1.0.0", "--exe", "Game.exe");
        var installDir = NewDir();
        var progress = new Recorder();

        var plan = await InstallAsync(server, installDir, progress);

        AssertInstalled(game, installDir);
        var state = await InstallState.LoadAsync(installDir);
        Assert.Equal("1.0.0", state!.Version);
        // State entries are keyed by the forward-slash relative path and hold the SHA-256 of the
        // installed bytes.
        Assert.Equal(Hashing.Sha256Bytes(Text("level zero")), state.Files["Game_Data/level0.pak"]);
        Assert.Equal(3, state.Files.Count);
        var done = progress.Reports[^1];
        // The final report is the done phase, with finished work equal to the planned total.
        Assert.Equal("done", done.Phase);
        Assert.Equal(plan.TotalWorkBytes, done.TotalWorkBytes);
        Assert.Equal(done.TotalWorkBytes, done.DoneWorkBytes);
    }

    [Fact]
    public async Task UpdatePatchesChangedFilesAndFallsBackToTheBlob()
    {
        var previous = Game(("Game.exe", Text("old exe!")), ("data/level.pak", Text("level one")), ("same.txt", Text("same")));
        // Game.exe and level.pak change while same.txt does not. With --previous the server also
        // publishes patches from 1.0.0, which gives Patch, Patch, Keep in manifest order.
        var game = Game(("Game.exe", Text("new exe!")), ("data/level.pak", Text("level one, more")), ("same.txt", Text("same")));
        var installDir = NewDir();
        await using (var old = await ServeAsync("--game", previous, "--version", "1.0.0", "--exe", "Game.exe"))
        {
            await InstallAsync(old, installDir);
        }
        await using var server = await ServeAsync(
            "--game", game, "--version", "1.1.0", "--exe", "Game.exe", "--previous", previous, "--previous-version", "1.0.0");

        var (engine, manifest, plan) = await PlanAsync(server, installDir);
        Assert.Equal([FileActionKind.Patch, FileActionKind.Patch, FileActionKind.Keep], plan.Actions.Select(action => action.Kind));
        // Changed after planning, so its patch no longer applies.
        await File.WriteAllTextAsync(Path.Combine(installDir, "data", "level.pak"), "level 1!!");
        var progress = new Recorder();
        await engine.ExecuteAsync(installDir, manifest, plan, default, progress);

        AssertInstalled(game, installDir);
        // Only the changed file fell back: its blob joins the transfer once, Game.exe was patched.
        Assert.Equal(plan.TotalTransferBytes + manifest.Files[1].BlobBytes, progress.Reports[^1].TotalTransferBytes);
        Assert.Equal("1.1.0", (await InstallState.LoadAsync(installDir))!.Version);
    }

    [Fact]
    public async Task RepairScanMendsOnlyTheCorruptedFile()
    {
        var game = Game(("Game.exe", Text("game exe")), ("data/level.pak", Text("level zero")));
        await using var server = await ServeAsync("--game", game, "--version", "1.0.0", "--exe", "Game.exe");
        var installDir = NewDir();
        await InstallAsync(server, installDir);
        // Right after a fresh install, even a repair scan keeps every file.
        Assert.All((await PlanAsync(server, installDir, repair: true)).Plan.Actions,
            action => Assert.Equal(FileActionKind.Keep, action.Kind));

        // The damaged text is also 10 bytes, the same length as the original, so only hashing the
        // content reveals it.
        await File.WriteAllTextAsync(Path.Combine(installDir, "data", "level.pak"), "level 0ero");
        // The install state still vouches for the file, so only a repair scan hashes it.
        Assert.All((await PlanAsync(server, installDir)).Plan.Actions, action => Assert.Equal(FileActionKind.Keep, action.Kind));
        var (engine, manifest, plan) = await PlanAsync(server, installDir, repair: true);

        var repair = Assert.Single(plan.Actions, action => action.Kind != FileActionKind.Keep);
        Assert.Equal("data/level.pak", repair.File.Path);
        await engine.ExecuteAsync(installDir, manifest, plan);
        AssertInstalled(game, installDir);
    }

    [Fact]
    public async Task APausedDownloadResumesFromItsPartialFile()
    {
        // 3 MiB of random bytes seeded with 7 gives the same content on every run. It is large
        // enough that cancelling after 1 MiB leaves a partial download.
        var big = new byte[3 << 20];
        new Random(7).NextBytes(big);
        var game = Game(("Game.exe", Text("game exe")), ("data/big.pak", big));
        await using var server = await ServeAsync("--game", game, "--version", "1.0.0", "--exe", "Game.exe");
        var installDir = NewDir();
        using var pause = new CancellationTokenSource();
        var (engine, manifest, plan) = await PlanAsync(server, installDir);

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => engine.ExecuteAsync(installDir, manifest, plan, pause.Token,
            new Recorder(progress =>
            {
                // Cancels once the download phase has moved past 1 MiB.
                if (progress.Phase == "download" && progress.TransferredBytes > 1 << 20) pause.Cancel();
            })));

        // Cancellation leaves exactly one .part file in the work directory.
        var part = Assert.Single(Directory.GetFiles(Path.Combine(installDir, UpdateEngine.WorkDirName), "*.part"));
        var partLength = new FileInfo(part).Length;
        var resumed = new Recorder();
        await InstallAsync(server, installDir, resumed);

        // The first download report of the second run is already past the partial length, so the
        // transfer continued from the .part file instead of starting at zero.
        Assert.True(resumed.Reports.First(progress => progress.Phase == "download").TransferredBytes > partLength);
        AssertInstalled(game, installDir);
    }

    [Fact]
    public async Task SelfUpdateSwapsTheExecutableAndRollsBackAFailedStart()
    {
        var newLauncher = Path.Combine(NewDir(), "TorvaBexLauncher.exe");
        await File.WriteAllTextAsync(newLauncher, "launcher 2.0.0");
        await using var server = await ServeAsync("--game", Game(("Game.exe", Text("exe"))), "--version", "1.0.0",
            "--exe", "Game.exe", "--launcher", newLauncher, "--launcher-version", "2.0.0");
        var launcher = (await Client(server.UpdateJsonUrl).FetchAsync()).Update.Launcher;
        Assert.True(SelfUpdater.IsNewerAvailable(launcher, "1.9.0"));
        // An update counts as newer only when strictly above the current version: 1.9.0 qualifies
        // and 2.0.0 does not.
        Assert.False(SelfUpdater.IsNewerAvailable(launcher, "2.0.0"));

        var exe = Path.Combine(NewDir(), "TorvaBexLauncher.exe");
        await File.WriteAllTextAsync(exe, "launcher 1.9.0");
        ProcessStartInfo? started = null;
        // The starter records the ProcessStartInfo and returns the current process, so the restart
        // counts as successful.
        await new SelfUpdater(new BlobDownloader(Http), () => exe, info =>
        {
            started = info;
            return Process.GetCurrentProcess();
        }).SwapAndRestartAsync(launcher);

        Assert.Equal("launcher 2.0.0", await File.ReadAllTextAsync(exe));
        // The replaced executable is kept beside the new one under OldSuffix.
        Assert.Equal("launcher 1.9.0", await File.ReadAllTextAsync(exe + SelfUpdater.OldSuffix));
        Assert.Contains(SelfUpdater.TakeoverArgument, started!.ArgumentList);

        // Restores the old content so the failing run starts from the same state as the first.
        await File.WriteAllTextAsync(exe, "launcher 1.9.0");
        var failure = await Assert.ThrowsAsync<LauncherException>(() =>
            new SelfUpdater(new BlobDownloader(Http), () => exe, _ => null).SwapAndRestartAsync(launcher));
        Assert.Equal("SELF_UPDATE_RESTART_FAILED", failure.Code);
        Assert.Equal("launcher 1.9.0", await File.ReadAllTextAsync(exe));
    }
}

/*
 * Gates launcher startup. A --verify-version argument turns the run into a silent check: the exit
 * code compares the next argument with the build version, and this happens before any lock or
 * logging. Otherwise a named mutex admits one launcher at a time. A takeover start waits for the
 * current holder, a normal start gives up at once and shuts down, and OnExit releases the mutex
 * only when this instance acquired it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using TorvaBex.Launcher.Core;

namespace TorvaBex.Launcher;

public partial class App : Application
{
    private Mutex? _singleInstance;
    /// <summary>
    /// OnExit depends on this flag, because releasing a mutex that the thread does not own throws.
    /// </summary>
    private bool _ownsSingleInstance;

    protected override void OnStartup(StartupEventArgs eventArgs)
    {
        if (TryHandleVersionProbe(eventArgs.Args, out var exitCode))
        {
            Environment.Exit(exitCode);
            return;
        }

        var takeoverStartup = SelfUpdater.IsTakeoverStartup(eventArgs.Args);
        _singleInstance = new Mutex(false, "TorvaBexLauncher.SingleInstance");
        try
        {
            // A takeover start waits without limit for the holder to release the mutex; a normal
            // start tries once with a zero timeout.
            _ownsSingleInstance = takeoverStartup ? _singleInstance.WaitOne() : _singleInstance.WaitOne(0);
        }
        catch (AbandonedMutexException)
        {
            // The previous holder ended without releasing the mutex; the wait still grants
            // ownership, so this instance proceeds.
            _ownsSingleInstance = true;
        }
        if (!_ownsSingleInstance)
        {
            _singleInstance.Dispose();
            _singleInstance = null;
            Shutdown();
            return;
        }
        Log.Write($"launcher {MainViewModel.LauncherVersion} starting");
        base.OnStartup(eventArgs);
    }

    protected override void OnExit(ExitEventArgs eventArgs)
    {
        if (_ownsSingleInstance)
        {
            try
            {
                _singleInstance?.ReleaseMutex();
            }
            catch (ApplicationException)
            {
            }
        }
        _singleInstance?.Dispose();
        base.OnExit(eventArgs);
    }

    /// <summary>
    /// Example with build 1.4.2: "--verify-version 1.4.2" gives 0, "--verify-version 1.4" gives 3,
    /// and a bare "--verify-version" gives 2; with no flag the method returns false and startup
    /// continues.
    /// </summary>
    private static bool TryHandleVersionProbe(IReadOnlyList<string> arguments, out int exitCode)
    {
        var probeIndex = -1;
        for (var index = 0; index < arguments.Count; index += 1)
        {
            if (arguments[index] != "--verify-version")
            {
                continue;
            }
            probeIndex = index;
            break;
        }
        if (probeIndex < 0)
        {
            exitCode = 0;
            return false;
        }
        if (probeIndex + 1 >= arguments.Count)
        {
            exitCode = 2;
            return true;
        }

        exitCode = string.Equals(
            arguments[probeIndex + 1],
            LauncherBuildInfo.Version,
            StringComparison.Ordinal)
            ? 0
            : 3;
        return true;
    }
}

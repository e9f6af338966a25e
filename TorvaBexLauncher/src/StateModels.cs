using System.Net.Http;

namespace TorvaBex.Launcher;

/// <summary>
/// Các trạng thái của launcher.
/// </summary>
public enum LauncherState
{
    /// <summary>
    /// Checking is the first member, so it is the default value of an uninitialized LauncherState.
    /// </summary>
    Checking,
    FirstInstall,
    Downloading,
    Installing,
    Paused,
    Ready,
    Outdated,
    NetworkError,
    UpdateError,
    InstallError,
    DiskFull,
    Playing,
}

/// <summary>
/// Hằng số URL của kho bản dựng game.
/// </summary>
public static class Endpoints
{
    public const string StorageBase =
        "https://game-storage.example/storage/v1/object/public/game-builds/";

    /// <summary>
    /// Built at compile time from StorageBase, so both must change together.
    /// </summary>
    public const string UpdateJsonUrl = StorageBase + "site/update.json";
}

namespace TorvaBex.Launcher.Core;

/// <summary>
/// Launcher failure surface. Each throw site carries its own named code (SIGNING_*,
/// SELF_UPDATE_*, ...).
/// </summary>
public sealed class LauncherException(string code, string message, Exception? inner = null) : Exception(message, inner) {
  /// <summary>
  /// Stable code for callers to branch on; the message text is for display.
  /// </summary>
  public string Code { get; } = code;
}

namespace TorvaBex.Launcher.Core;

/// <summary>
/// MAJOR.MINOR.PATCH (numeric comparison) with an optional prerelease suffix that compares
/// ordinally. Build metadata is not supported.
/// </summary>
public static class SemVer {
  /// <summary>True only when the installed build is exactly the update-manifest target.</summary>
  public static bool IsExactTarget(string installed, string target) => Compare(installed, target) == 0;

  /// <returns>Negative when left is older, 0 when equal, positive when left is newer.</returns>
  public static int Compare(string left, string right) {
    var (leftParts, leftPre) = Parse(left);

    var (rightParts, rightPre) = Parse(right);

    // Missing parts count as 0, so "1.2" equals "1.2.0" (both give 0 at the third place).
    int length = Math.Max(leftParts.Length, rightParts.Length);
    for (int i = 0; i < length; i++) {
      int a = Part(leftParts, i), b = Part(rightParts, i);

      int cmp = a.CompareTo(b);
      if (cmp != 0) {
        return Math.Sign(cmp);
      }
    }

    // MAJOR.MINOR.PATCH equal: no prerelease outranks any prerelease.
    if (leftPre == rightPre) {
      return 0;
    }

    if (leftPre is null) {
      return 1;
    }

    if (rightPre is null) {
      return -1;
    }

    // An equal prerelease was already handled above, so the result here is never 0; "rc.2" against
    // "rc.10" gives 1, since the comparison is by character.
    return string.CompareOrdinal(leftPre, rightPre) >= 0 ? 1 : -1;
  }

  private static (int[] Parts, string? Prerelease) Parse(string value) {
    // Only the first hyphen splits, so "1.0.0-rc-1" keeps "rc-1" as the prerelease.
    var halves = value.Split('-', 2);
    // A non-numeric part counts as 0, so "1.x.3" compares like "1.0.3" and never throws.
    var parts = halves[0].Split('.').Select(part => int.TryParse(part, out var number) ? number : 0).ToArray();
    return (parts, halves.Length > 1 ? halves[1] : null);
  }

  private static int Part(int[] parts, int index) => index < parts.Length ? parts[index] : 0;
}

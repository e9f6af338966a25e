/*
 * Turns download byte counts into display text. SpeedEstimator smooths a transfer rate from
 * repeated samples and converts remaining bytes into a localized time estimate, and Format renders
 * sizes in decimal units.
 */
using System;

namespace TorvaBex.Launcher;

public sealed class SpeedEstimator
{
    private DateTime _lastAt = DateTime.MinValue;
    private double _bytesPerSecond;
    private long _lastBytes;

    public void Reset(long currentBytes)
    {
        _bytesPerSecond = 0;
        _lastBytes = currentBytes;
        _lastAt = DateTime.UtcNow;
    }

    public void Sample(long currentBytes)
    {
        var now = DateTime.UtcNow;
        if (_lastAt == DateTime.MinValue)
        {
            Reset(currentBytes);
            return;
        }
        var seconds = (now - _lastAt).TotalSeconds;
        // Samples under half a second apart are skipped without moving the baseline, so their
        // bytes count toward the next accepted interval.
        if (seconds < 0.5)
        {
            return;
        }
        var instant = Math.Max(0, currentBytes - _lastBytes) / seconds;
        // The weight grows with the gap. A 1 s gap gives 0.2, so a rate of 2,000,000 B/s followed
        // by an instant 1,000,000 B/s becomes 1,800,000; gaps of 5 s or more replace the rate
        // outright.
        var alpha = Math.Clamp(seconds / 5.0, 0.05, 1.0);
        _bytesPerSecond = _bytesPerSecond <= 0 ? instant : _bytesPerSecond * (1 - alpha) + instant * alpha;
        _lastBytes = currentBytes;
        _lastAt = now;
    }

    public string EtaText(long remainingBytes, L10n l10n)
    {
        if (_bytesPerSecond < 1024)
        {
            return l10n.F("eta.minutes", "?");
        }
        // Example: 300,000,000 bytes left at 2,000,000 B/s is 150 s, which rounds up to 3 minutes.
        var seconds = remainingBytes / _bytesPerSecond;
        return seconds < 60 ? l10n["eta.underMinute"] : l10n.F("eta.minutes", (int)Math.Ceiling(seconds / 60));
    }
}

public static class Format
{
    /// <summary>
    /// Uses decimal units: 1,500,000,000 gives 1.5 GB, 2,400,000 gives 2 MB, 500 gives 1 KB, and
    /// zero or a negative value gives 0 KB.
    /// </summary>
    public static string Bytes(long value) => value >= 1_000_000 ? value >= 1_000_000_000 ? $"{value / 1_000_000_000.0:0.#} GB" : $"{value / 1_000_000.0:0} MB" : value > 0 ? $"{Math.Max(1, value / 1000)} KB" : "0 KB";
}

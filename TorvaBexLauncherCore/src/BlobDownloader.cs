/*
 * Downloads one file over HTTP to a destination path and accepts it only when its SHA-256 matches
 * the expected hex string. If a ".part" file holds earlier bytes, the download resumes from them.
 * DownloadAsync first keeps an existing destination whose hash already matches. Otherwise it calls
 * DownloadPartAsync to fill "<destination>.part", hashes that file, and moves it into place.
 * DownloadPartAsync sends a Range request when partial bytes exist and enforces the exact expected
 * length while streaming. Progress callbacks get (bytesDone, expectedBytes) for network bytes and
 * again while hashing for verification.
 */
using System.Net;
using System.Net.Http.Headers;

namespace TorvaBex.Launcher.Core;

public sealed class BlobDownloader
{
    /// <summary>
    /// Limits the gap between two body reads, not the length of the whole download.
    /// </summary>
    public static readonly TimeSpan DefaultInactivityTimeout = TimeSpan.FromSeconds(60);
    private readonly HttpClient _httpClient;
    private readonly TimeSpan _inactivityTimeout;

    public BlobDownloader(HttpClient httpClient, TimeSpan? inactivityTimeout = null)
    {
        _httpClient = httpClient;
        // A null argument picks 60 seconds; zero or negative values are rejected.
        _inactivityTimeout = inactivityTimeout ?? DefaultInactivityTimeout;
        if (_inactivityTimeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(inactivityTimeout));
        }
    }

    public async Task DownloadAsync(
        string url,
        string destinationPath,
        long expectedBytes,
        string expectedSha256,
        CancellationToken cancellationToken = default,
        Action<long, long>? onProgress = null)
    {
        // A matching file is kept with no network traffic; a mismatching one is deleted before
        // downloading.
        if (File.Exists(destinationPath))
        {
            var existingHash = await Hashing.Sha256FileAsync(
                destinationPath,
                cancellationToken,
                done => onProgress?.Invoke(done, expectedBytes)).ConfigureAwait(false);
            // The strings are compared exactly, so expectedSha256 must be lowercase hex, as
            // Hashing returns.
            if (existingHash == expectedSha256)
            {
                // Once the destination is verified, any leftover partial file is stale.
                File.Delete(destinationPath + ".part");
                onProgress?.Invoke(expectedBytes, expectedBytes);
                return;
            }

            File.Delete(destinationPath);
        }

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destinationPath))!);
        var partPath = destinationPath + ".part";
        // A LauncherException gets one retry, so there are at most two attempts; cancellation,
        // HTTP and I/O exceptions propagate at once. The retry resumes from whatever part
        // survived: a stall after 400 of 1000 bytes leaves 400 bytes, and the second attempt asks
        // for "bytes=400-".
        var attempt = 0;
        while (true)
        {
            try
            {
                await DownloadPartAsync(url, partPath, expectedBytes, cancellationToken, onProgress).ConfigureAwait(false);
                var actualHash = await Hashing.Sha256FileAsync(
                    partPath,
                    cancellationToken,
                    done => onProgress?.Invoke(done, expectedBytes)).ConfigureAwait(false);
                if (actualHash != expectedSha256)
                {
                    // Deleting the part makes the retry start from zero instead of resuming from
                    // bad data.
                    File.Delete(partPath);
                    throw new LauncherException(
                        "DOWNLOAD_HASH_MISMATCH",
                        $"Downloaded {url} hash {actualHash}, expected {expectedSha256}.");
                }

                File.Move(partPath, destinationPath, overwrite: true);
                return;
            }
            catch (LauncherException) when (attempt < 1)
            {
                attempt++;
            }
        }
    }

    private async Task DownloadPartAsync(
        string url,
        string partPath,
        long expectedBytes,
        CancellationToken cancellationToken,
        Action<long, long>? onProgress)
    {
        var existing = File.Exists(partPath) ? new FileInfo(partPath).Length : 0L;
        // A part longer than expected cannot be a prefix of the file, so the download restarts.
        if (existing > expectedBytes)
        {
            File.Delete(partPath);
            existing = 0;
        }
        // A missing part counts as 0, so this branch meets a missing file only when expectedBytes
        // is 0; an empty file is then created so the caller's hash can open it.
        if (existing == expectedBytes)
        {
            if (!File.Exists(partPath))
            {
                await File.WriteAllBytesAsync(partPath, [], cancellationToken).ConfigureAwait(false);
            }
            return;
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (existing > 0)
        {
            // Requests everything from the offset to the end: with 400 bytes on disk this sends
            // "bytes=400-".
            request.Headers.Range = new RangeHeaderValue(existing, null);
        }

        // ResponseHeadersRead lets the body be streamed instead of buffered in memory first.
        using var response = await _httpClient
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        // The server ignored the range and sent the whole body, so writing restarts at 0 and
        // FileMode.Create truncates the part.
        if (existing > 0 && response.StatusCode == HttpStatusCode.OK)
        {
            existing = 0;
        }
        else if (existing > 0 && response.StatusCode == HttpStatusCode.PartialContent)
        {
            var range = response.Content.Headers.ContentRange;
            // The reply must cover exactly the rest of the file: with expectedBytes 1000 and 400
            // bytes on disk, only "bytes 400-999/1000" passes.
            if (range is not { HasRange: true, HasLength: true }
                || range.From != existing
                || range.To != expectedBytes - 1
                || range.Length != expectedBytes)
            {
                File.Delete(partPath);
                throw new LauncherException(
                    "DOWNLOAD_RANGE_MISMATCH",
                    $"GET {url} returned an invalid Content-Range for offset {existing}.");
            }
        }
        else if (!response.IsSuccessStatusCode || existing > 0)
        {
            // Reached on any failure status, or on any status other than 200 or 206 while
            // resuming. A 416 means the stored offset is unusable, so the part is removed and the
            // retry starts over.
            if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
            {
                File.Delete(partPath);
            }
            throw new LauncherException(
                "DOWNLOAD_FAILED",
                $"GET {url} returned {(int)response.StatusCode}.");
        }

        // Append keeps the resumed prefix; Create starts a fresh file.
        await using (var body = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
        await using (var output = new FileStream(
            partPath,
            existing > 0 ? FileMode.Append : FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            1024 * 1024,
            useAsync: true))
        {
            var buffer = new byte[1024 * 1024];
            var total = existing;
            while (true)
            {
                int read;
                // A new linked source for each read limits that read by the inactivity timeout
                // while still honouring the caller's token.
                using (var inactivityCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    inactivityCts.CancelAfter(_inactivityTimeout);
                    try
                    {
                        read = await body.ReadAsync(buffer, inactivityCts.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException exception)
                        when (!cancellationToken.IsCancellationRequested)
                    {
                        // Only the timeout becomes DOWNLOAD_STALLED; cancellation by the caller
                        // escapes the filter as the original OperationCanceledException.
                        throw new LauncherException(
                            "DOWNLOAD_STALLED",
                            $"GET {url} received no body data for {_inactivityTimeout.TotalSeconds:0} seconds.",
                            exception);
                    }
                }

                if (read == 0)
                {
                    break;
                }
                // Checked before writing, so the part never grows past expectedBytes.
                if (total + read > expectedBytes)
                {
                    throw new LauncherException(
                        "DOWNLOAD_LENGTH_MISMATCH",
                        $"GET {url} exceeded the expected {expectedBytes} bytes.");
                }

                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                total += read;
                onProgress?.Invoke(total, expectedBytes);
            }

            // A short body leaves its bytes in the part file, so a retry can resume from them.
            if (total != expectedBytes)
            {
                throw new LauncherException(
                    "DOWNLOAD_TRUNCATED",
                    $"GET {url} delivered {total} of {expectedBytes} bytes.");
            }
        }
    }
}

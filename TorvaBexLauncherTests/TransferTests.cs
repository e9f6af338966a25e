/*
 * Tests BlobDownloader against a fake HTTP handler that answers through a lambda for each test and
 * records every request. It also tests BlobStore.RestoreAsync on raw and zstd blobs. DownloadAsync
 * seeds a ".part" file beside the destination as a partial download already on disk. It then
 * downloads expecting 100 bytes with Data's SHA-256, and each test checks the recorded requests,
 * the resulting file or the LauncherException code.
 */
using System.Net;
using System.Net.Http.Headers;
using TorvaBex.Launcher.Core;
using ZstdSharp;

namespace TorvaBex.Launcher.Tests;

/// <summary>BlobDownloader's rules against server misbehaviour the storage stand-in never shows, and
/// BlobStore's restore.</summary>
public class TransferTests
{
    /// <summary>
    /// Bytes 0 to 99, so the expected length passed to every download is 100, matching the total in
    /// the second test's Content-Range.
    /// </summary>
    private static readonly byte[] Data = Enumerable.Range(0, 100).Select(value => (byte)value).ToArray();
    private static readonly string DataSha256 = Hashing.Sha256Bytes(Data);

    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own temp directory; nothing
    /// here deletes it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Kept in send order, so tests can count attempts and check the Range header of each one.
    /// </summary>
    private readonly List<HttpRequestMessage> _requests = [];

    private sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
    {
        /// <summary>
        /// Answers synchronously from the lambda, so no network is involved.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(respond(request));
    }

    private async Task<string> DownloadAsync(byte[] partial, Func<HttpRequestMessage, HttpResponseMessage> respond)
    {
        var destination = Path.Combine(_dir, "blob.zst");
        // The partial bytes stand as an earlier interrupted attempt, which the downloader sees
        // under destination + ".part".
        await File.WriteAllBytesAsync(destination + ".part", partial);
        var downloader = new BlobDownloader(new HttpClient(new Handler(request =>
        {
            _requests.Add(request);
            return respond(request);
        })));
        await downloader.DownloadAsync("http://storage.test/blob.zst", destination, Data.Length, DataSha256);
        return destination;
    }

    private static HttpResponseMessage Body(HttpStatusCode status, byte[] body) =>
        new(status) { Content = new ByteArrayContent(body) };

    [Fact]
    public async Task AServerThatIgnoresRangeRewritesFromZero()
    {
        // Forty zero bytes that do not match Data, and a server that sends the whole body with 200
        // whatever Range asks for.
        var destination = await DownloadAsync(new byte[40], _ => Body(HttpStatusCode.OK, Data));

        // The single request carries a Range header because a partial existed. A result equal to
        // Data shows the 200 body replaced the 40 stale bytes rather than landing after them,
        // which would give 140 bytes.
        Assert.NotNull(Assert.Single(_requests).Headers.Range);
        Assert.Equal(Data, await File.ReadAllBytesAsync(destination));
    }

    [Fact]
    public async Task AWrongContentRangeDropsThePartialAndTheRetryStartsFromZero()
    {
        // Appended, a 206 body that restarts at 0 would overrun the expected length on every try.
        var destination = await DownloadAsync(Data[..40], request =>
        {
            // Only the retry comes without Range, and it gets the full body with 200.
            if (request.Headers.Range is null)
            {
                return Body(HttpStatusCode.OK, Data);
            }
            var response = Body(HttpStatusCode.PartialContent, Data);
            // The resume asked for bytes from 40 on, so a range starting at 0 does not match the
            // request.
            response.Content.Headers.ContentRange = new ContentRangeHeaderValue(0, 99, 100);
            return response;
        });

        // The ranged attempt, then one plain retry after the partial was dropped.
        Assert.Equal(2, _requests.Count);
        Assert.Null(_requests[1].Headers.Range);
        Assert.Equal(Data, await File.ReadAllBytesAsync(destination));
    }

    [Fact]
    public async Task ABodyLongerThanExpectedIsRefused()
    {
        var failure = await Assert.ThrowsAsync<LauncherException>(() =>
            DownloadAsync([], _ => Body(HttpStatusCode.OK, [.. Data, 1, 2])));

        Assert.Equal("DOWNLOAD_LENGTH_MISMATCH", failure.Code);
        // The refusal leaves no file at the destination.
        Assert.False(File.Exists(Path.Combine(_dir, "blob.zst")));
    }

    [Fact]
    public async Task RawAndZstdBlobsRestore()
    {
        var raw = Path.Combine(_dir, "raw.bin");
        var zstd = Path.Combine(_dir, "blob.zst");
        await File.WriteAllBytesAsync(raw, Data);
        await File.WriteAllBytesAsync(zstd, new Compressor().Wrap(Data).ToArray());

        // The compression name picks how the blob is turned back into bytes; both targets must
        // come out equal to Data.
        await BlobStore.RestoreAsync(raw, "raw", Path.Combine(_dir, "from-raw"), DataSha256);
        await BlobStore.RestoreAsync(zstd, "zstd", Path.Combine(_dir, "from-zstd"), DataSha256);

        Assert.Equal(Data, await File.ReadAllBytesAsync(Path.Combine(_dir, "from-raw")));
        Assert.Equal(Data, await File.ReadAllBytesAsync(Path.Combine(_dir, "from-zstd")));
    }

    [Fact]
    public async Task AFailedRestoreLeavesNoTarget()
    {
        var blob = Path.Combine(_dir, "raw.bin");
        var target = Path.Combine(_dir, "target");
        await File.WriteAllBytesAsync(blob, Data);

        var unknown = await Assert.ThrowsAsync<LauncherException>(() => BlobStore.RestoreAsync(blob, "lz4", target, DataSha256));
        var mismatch = await Assert.ThrowsAsync<LauncherException>(() => BlobStore.RestoreAsync(blob, "raw", target, new string('0', 64)));

        Assert.Equal("BLOB_COMPRESSION_UNKNOWN", unknown.Code);
        Assert.Equal("BLOB_HASH_MISMATCH", mismatch.Code);
        // "target*" also matches any sibling whose name starts with target, so neither failure may
        // leave a leftover file beside the target path.
        Assert.Empty(Directory.GetFiles(_dir, "target*"));
    }
}

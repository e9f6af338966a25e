/*
 * Computes lowercase hex SHA-256 digests. A file is streamed in 1 MiB chunks, with the running
 * byte count passed to onProgress after each chunk; a span in memory is hashed in one call. The
 * downloader and blob store compare these strings with ==, so their expected hashes must be
 * lowercase too.
 */
using System.Security.Cryptography;

namespace TorvaBex.Launcher.Core;

public static class Hashing
{
    public static async Task<string> Sha256FileAsync(
        string path,
        CancellationToken cancellationToken = default,
        Action<long>? onProgress = null)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, useAsync: true);
        using var sha = SHA256.Create();
        var buffer = new byte[1024 * 1024];
        long total = 0;
        int read;
        while ((read = await stream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
        {
            sha.TransformBlock(buffer, 0, read, null, 0);
            total += read;
            onProgress?.Invoke(total);
        }
        sha.TransformFinalBlock([], 0, 0);
        return Convert.ToHexStringLower(sha.Hash!);
    }

    public static string Sha256Bytes(ReadOnlySpan<byte> bytes)
    {
        return Convert.ToHexStringLower(SHA256.HashData(bytes));
    }
}

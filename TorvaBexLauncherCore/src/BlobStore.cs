/*
 * Restores a stored blob, raw or zstd-compressed, to a target file. The decompressed bytes are
 * hashed as they are written, and the target is replaced only when that hash matches. Output goes
 * to "<target>.restoring"; any exception, including a hash mismatch or unknown compression,
 * deletes that temp file and rethrows.
 */
using System.Security.Cryptography;
using ZstdSharp;

namespace TorvaBex.Launcher.Core;

public static class BlobStore
{
    public static async Task RestoreAsync(
        string blobPath,
        string compression,
        string targetPath,
        string expectedSha256,
        CancellationToken cancellationToken = default,
        Action<long>? onProgress = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(targetPath))!);
        var tempPath = targetPath + ".restoring";
        // FileMode.CreateNew below fails if a stale temp file exists, so it is cleared first.
        File.Delete(tempPath);
        try
        {
            using var sha = SHA256.Create();
            long total = 0;
            await using (var blob = new FileStream(blobPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, useAsync: true))
            await using (var output = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024, useAsync: true))
            {
                Stream reader = compression switch
                {
                    "raw" => blob,
                    "zstd" => new DecompressionStream(blob),
                    _ => throw new LauncherException("BLOB_COMPRESSION_UNKNOWN", $"Unknown blob compression '{compression}'.")
                };
                // Disposes the decompression stream only for zstd; in the raw case the reader is
                // the blob stream, which its own using already disposes.
                await using var _ = compression == "zstd" ? reader : null;
                var buffer = new byte[1024 * 1024];
                int read;
                while ((read = await reader.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    // The hash covers decompressed content, so expectedSha256 is the target file's
                    // hash, not the blob's. Progress likewise counts decompressed bytes.
                    sha.TransformBlock(buffer, 0, read, null, 0);
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    total += read;
                    onProgress?.Invoke(total);
                }
            }
            // Runs after the using block has closed the output, so the temp file is flushed and
            // unlocked before the move.
            sha.TransformFinalBlock([], 0, 0);
            var actual = Convert.ToHexStringLower(sha.Hash!);
            if (actual != expectedSha256)
            {
                throw new LauncherException("BLOB_HASH_MISMATCH", $"Restored blob hash {actual} does not match manifest {expectedSha256}.");
            }
            File.Move(tempPath, targetPath, overwrite: true);
        }
        catch
        {
            File.Delete(tempPath);
            throw;
        }
    }
}

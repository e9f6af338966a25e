using System.Buffers.Binary;
using System.Security.Cryptography;
using ZstdSharp;

namespace TorvaBex.Launcher.Core;

/// <summary>
/// Rebuilds a new file from the installed one and a .tncd delta.
/// <para>
/// Format: an 84-byte little-endian header, ASCII <c>"TNCD"</c>, int64 source length, 32 raw bytes
/// source SHA-256, int64 target length, 32 raw bytes target SHA-256; then one zstd frame that holds
/// operations to its end. Byte 0 is COPY (int64 source offset, int64 length: bytes taken from the
/// source); byte 1 is INSERT (int64 length, then that many literal bytes).
/// </para>
/// Every failure is a <see cref="LauncherException"/> (PATCH_SOURCE_MISMATCH, PATCH_INVALID,
/// PATCH_RESULT_MISMATCH), so the engine can fall back to the full blob on any bad patch.
/// </summary>
public static class TncdPatcher
{
    private const int HeaderLength = 4 + 8 + 32 + 8 + 32;
    private const byte CopyOp = 0;
    private const byte InsertOp = 1;

    /// <summary>
    /// Writes the result to <c>targetPath + ".patching"</c> and moves it over
    /// <paramref name="targetPath"/> only once its length and hash match the header.
    /// <paramref name="onProgress"/> gets the bytes written and the target length.
    /// </summary>
    public static async Task ApplyAsync(
        string sourcePath,
        string patchPath,
        string targetPath,
        CancellationToken cancellationToken = default,
        Action<long, long>? onProgress = null)
    {
        var tempPath = targetPath + ".patching";
        File.Delete(tempPath);
        try
        {
            await using var patch = new FileStream(patchPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, useAsync: true);
            var header = new byte[HeaderLength];
            await patch.ReadExactlyAsync(header, cancellationToken).ConfigureAwait(false);
            if (!header.AsSpan(0, 4).SequenceEqual("TNCD"u8))
            {
                throw Invalid("it does not start with TNCD");
            }
            var sourceLength = BinaryPrimitives.ReadInt64LittleEndian(header.AsSpan(4));
            var sourceSha256 = Convert.ToHexStringLower(header.AsSpan(12, 32));
            var targetLength = BinaryPrimitives.ReadInt64LittleEndian(header.AsSpan(44));
            var targetSha256 = Convert.ToHexStringLower(header.AsSpan(52, 32));

            // The ops address source offsets, so they only mean something for the exact source the
            // patch was made from.
            if (new FileInfo(sourcePath).Length != sourceLength
                || await Hashing.Sha256FileAsync(sourcePath, cancellationToken).ConfigureAwait(false) != sourceSha256)
            {
                throw new LauncherException("PATCH_SOURCE_MISMATCH", $"{sourcePath} is not the file the patch was made from.");
            }

            using var sha = SHA256.Create();
            long written = 0;
            await using (var source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, useAsync: true))
            await using (var ops = new DecompressionStream(patch))
            await using (var output = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024, useAsync: true))
            {
                var buffer = new byte[1024 * 1024];
                while (await ops.ReadAtLeastAsync(buffer.AsMemory(0, 1), 1, throwOnEndOfStream: false, cancellationToken).ConfigureAwait(false) == 1)
                {
                    var op = buffer[0];
                    Stream input;
                    long length;
                    if (op == CopyOp)
                    {
                        await ops.ReadExactlyAsync(buffer.AsMemory(0, 16), cancellationToken).ConfigureAwait(false);
                        var offset = BinaryPrimitives.ReadInt64LittleEndian(buffer);
                        length = BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(8));
                        if (offset < 0 || length < 0 || offset > sourceLength - length)
                        {
                            throw Invalid($"COPY {offset}+{length} is outside the {sourceLength}-byte source");
                        }
                        source.Position = offset;
                        input = source;
                    }
                    else if (op == InsertOp)
                    {
                        await ops.ReadExactlyAsync(buffer.AsMemory(0, 8), cancellationToken).ConfigureAwait(false);
                        length = BinaryPrimitives.ReadInt64LittleEndian(buffer);
                        input = ops;
                    }
                    else
                    {
                        throw Invalid($"unknown operation {op}");
                    }
                    // Checked before writing so the output never grows past the target length.
                    if (length < 0 || length > targetLength - written)
                    {
                        throw Invalid($"output passes the {targetLength}-byte target");
                    }

                    for (var left = length; left > 0;)
                    {
                        var chunk = buffer.AsMemory(0, (int)Math.Min(left, buffer.Length));
                        await input.ReadExactlyAsync(chunk, cancellationToken).ConfigureAwait(false);
                        sha.TransformBlock(buffer, 0, chunk.Length, null, 0);
                        await output.WriteAsync(chunk, cancellationToken).ConfigureAwait(false);
                        left -= chunk.Length;
                        written += chunk.Length;
                        onProgress?.Invoke(written, targetLength);
                    }
                }
            }
            sha.TransformFinalBlock([], 0, 0);
            var actual = Convert.ToHexStringLower(sha.Hash!);
            if (written != targetLength || actual != targetSha256)
            {
                throw new LauncherException(
                    "PATCH_RESULT_MISMATCH",
                    $"Patched {written} bytes with hash {actual}, expected {targetLength} bytes with hash {targetSha256}.");
            }
            File.Move(tempPath, targetPath, overwrite: true);
        }
        // ReadExactlyAsync throws EndOfStreamException on a truncated header or op.
        catch (Exception exception) when (exception is ZstdException or EndOfStreamException)
        {
            File.Delete(tempPath);
            throw Invalid(exception.Message, exception);
        }
        catch
        {
            File.Delete(tempPath);
            throw;
        }
    }

    private static LauncherException Invalid(string reason, Exception? inner = null) =>
        new("PATCH_INVALID", $"The patch is malformed: {reason}.", inner);
}

/*
 * Builds .tncd patches in memory, a header and then one zstd frame of ops, and applies them to
 * files in a per-instance temp directory through TncdPatcher.ApplyAsync. The header is built from
 * whatever source and target it is given, and the ops are written separately. Tests can therefore
 * pair valid ops with a wrong source, a wrong promised target, a bad tag or a cut-off frame. Each
 * failure must come with its error code and must leave neither the target nor its .patching file
 * behind.
 */
using System.Security.Cryptography;
using System.Text;
using TorvaBex.Launcher.Core;
using ZstdSharp;

namespace TorvaBex.Launcher.Tests;

public class TncdPatcherTests
{
    private static readonly byte[] Source = Encoding.ASCII.GetBytes("The quick brown fox jumps");
    /// <summary>
    /// Both strings are 25 bytes, so the length checks pass and only the content differs.
    /// </summary>
    private static readonly byte[] Target = Encoding.ASCII.GetBytes("The quick red fox jumps!!");

    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    /// <summary>COPY "The quick ", INSERT "red", COPY " fox jumps", INSERT "!!".</summary>
    private static void TargetOps(BinaryWriter ops)
    {
        Copy(ops, 0, 10);
        Insert(ops, "red");
        // Offset 15 skips "brown" and takes " fox jumps". Total: 10 + 3 + 10 + 2 = 25, which
        // equals Target.Length.
        Copy(ops, 15, 10);
        Insert(ops, "!!");
    }

    private static void Copy(BinaryWriter ops, long offset, long length)
    {
        // One op byte, then int64 values, which BinaryWriter writes little-endian as the patcher
        // reads them.
        ops.Write((byte)0);
        ops.Write(offset);
        ops.Write(length);
    }

    private static void Insert(BinaryWriter ops, string text)
    {
        ops.Write((byte)1);
        // The char count serves as the byte count because ASCII uses one byte per char.
        ops.Write((long)text.Length);
        ops.Write(Encoding.ASCII.GetBytes(text));
    }

    private static byte[] Patch(byte[] source, byte[] target, Action<BinaryWriter> writeOps, string magic = "TNCD")
    {
        var ops = new MemoryStream();
        using (var writer = new BinaryWriter(ops))
        {
            writeOps(writer);
        }
        var patch = new MemoryStream();
        using (var writer = new BinaryWriter(patch))
        {
            writer.Write(Encoding.ASCII.GetBytes(magic));
            writer.Write((long)source.Length);
            writer.Write(SHA256.HashData(source));
            writer.Write((long)target.Length);
            writer.Write(SHA256.HashData(target));
            // Wrap compresses the whole op stream into the single zstd frame that follows the
            // header.
            writer.Write(new Compressor().Wrap(ops.ToArray()));
        }
        return patch.ToArray();
    }

    private async Task<string> ApplyAsync(byte[] installed, byte[] patch, List<(long, long)>? progress = null)
    {
        var source = Path.Combine(_dir, "installed.bin");
        var patchPath = Path.Combine(_dir, "update.tncd");
        var target = Path.Combine(_dir, "staged.bin");
        await File.WriteAllBytesAsync(source, installed);
        await File.WriteAllBytesAsync(patchPath, patch);
        await TncdPatcher.ApplyAsync(source, patchPath, target, default, (done, total) => progress?.Add((done, total)));
        return target;
    }

    private async Task<string> FailureCodeAsync(byte[] installed, byte[] patch)
    {
        var failure = await Assert.ThrowsAsync<LauncherException>(() => ApplyAsync(installed, patch));
        // A refused patch must leave neither the target nor the temp .patching file.
        Assert.False(File.Exists(Path.Combine(_dir, "staged.bin")));
        Assert.False(File.Exists(Path.Combine(_dir, "staged.bin.patching")));
        return failure.Code;
    }

    [Fact]
    public async Task CopyAndInsertOpsRebuildTheTarget()
    {
        var progress = new List<(long, long)>();

        var target = await ApplyAsync(Source, Patch(Source, Target, TargetOps), progress);

        Assert.Equal(Target, await File.ReadAllBytesAsync(target));
        // The last progress report is (25, 25): every byte written, out of the target length.
        Assert.Equal((Target.Length, Target.Length), progress[^1]);
        Assert.False(File.Exists(target + ".patching"));
    }

    [Fact]
    public async Task ASourceThatDiffersFromTheHeaderIsRefused()
    {
        // Same length but a different last byte, so only the source hash check catches it.
        var other = Encoding.ASCII.GetBytes("The quick brown fox jumpz");

        Assert.Equal("PATCH_SOURCE_MISMATCH", await FailureCodeAsync(other, Patch(Source, Target, TargetOps)));
    }

    [Fact]
    public async Task OpsThatMissTheHeaderTargetAreRefused()
    {
        // "tan" is as long as "red", so the promised target passes the length check and fails only
        // on its hash.
        var promised = Encoding.ASCII.GetBytes("The quick tan fox jumps!!");

        Assert.Equal("PATCH_RESULT_MISMATCH", await FailureCodeAsync(Source, Patch(Source, promised, TargetOps)));
    }

    [Fact]
    public async Task MalformedPatchesAreInvalid()
    {
        // Offset 1 with length 25 runs one byte past the 25-byte source.
        var pastSourceEnd = Patch(Source, Target, ops => Copy(ops, 1, Source.Length));
        var badMagic = Patch(Source, Target, TargetOps, "TNCX");
        // Dropping the last 6 bytes cuts the zstd frame short, so reading the ops fails partway.
        var truncated = Patch(Source, Target, TargetOps)[..^6];

        Assert.Equal("PATCH_INVALID", await FailureCodeAsync(Source, pastSourceEnd));
        Assert.Equal("PATCH_INVALID", await FailureCodeAsync(Source, badMagic));
        Assert.Equal("PATCH_INVALID", await FailureCodeAsync(Source, truncated));
    }
}

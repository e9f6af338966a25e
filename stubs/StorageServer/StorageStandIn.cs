// Stand-in for the game-builds storage bucket that the launcher reads from: it publishes a release
// of a local game folder (blobs, manifest, patches, launcher exe, signed update.json) into a fresh
// folder and serves it, with Range requests, under the bucket's public path. Development only.
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.FileProviders;
using TorvaBex.Launcher.Core;
using ZstdSharp;

namespace TorvaBex.Launcher.StorageServer;

public static class StorageStandIn
{
    public const string BucketPath = "/storage/v1/object/public/game-builds/";

    /// <summary>
    /// Starts serving, then publishes into the served folder, so the absolute URLs in update.json carry
    /// the real port even for <c>--urls http://127.0.0.1:0</c>.
    /// </summary>
    public static async Task<(WebApplication App, string StorageBase, string Root)> StartAsync(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var config = builder.Configuration;
        string Required(string key) => config[key] ?? throw new ArgumentException($"--{key} is required.");
        var game = Required("game");
        var version = Required("version");
        var exe = Required("exe");
        if (config["urls"] is null)
        {
            builder.WebHost.UseUrls("http://127.0.0.1:5080");
        }

        var root = Directory.CreateTempSubdirectory("torvabex-storage-").FullName;
        var app = builder.Build();
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(root),
            RequestPath = BucketPath.TrimEnd('/'),
            ServeUnknownFileTypes = true,
        });
        await app.StartAsync().ConfigureAwait(false);
        var storageBase = app.Urls.First().TrimEnd('/') + BucketPath;

        var manifest = await WriteBuildAsync(root, game, version, exe).ConfigureAwait(false);
        var manifestPath = $"builds/{version}/manifest.json";
        var manifestBytes = await WriteJsonAsync(root, manifestPath, manifest).ConfigureAwait(false);

        var patches = new List<UpdatePatchSet>();
        if (config["previous"] is { } previous)
        {
            patches.Add(new UpdatePatchSet(
                Required("previous-version"),
                version,
                await WritePatchesAsync(root, previous, game).ConfigureAwait(false)));
        }

        UpdateLauncher? launcher = null;
        if (config["launcher"] is { } launcherFile)
        {
            var launcherVersion = Required("launcher-version");
            var launcherPath = $"launcher/{launcherVersion}/{Path.GetFileName(launcherFile)}";
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, launcherPath))!);
            File.Copy(launcherFile, Path.Combine(root, launcherPath));
            launcher = new UpdateLauncher(
                launcherVersion,
                storageBase + launcherPath,
                new FileInfo(launcherFile).Length,
                await Hashing.Sha256FileAsync(launcherFile).ConfigureAwait(false));
        }

        var update = new UpdateDocument(
            1,
            DateTimeOffset.UtcNow.ToString("O"),
            new UpdateGame(
                version,
                config["min-version"] ?? "0.0.0",
                storageBase + manifestPath,
                Hashing.Sha256Bytes(manifestBytes),
                new Dictionary<string, string>()),
            // Without --launcher the section is null, which the launcher reads as no self-update.
            launcher!,
            patches);
        var updateBytes = await WriteJsonAsync(root, "site/update.json", update).ConfigureAwait(false);
        await WriteJsonAsync(root, "site/update.json.signature", Sign(updateBytes)).ConfigureAwait(false);
        return (app, storageBase, root);
    }

    /// <summary>Every file of the game folder as blobs/&lt;sha256&gt;.zst, and the manifest that lists
    /// them in ordinal path order.</summary>
    private static async Task<GameManifest> WriteBuildAsync(string root, string game, string version, string exe)
    {
        Directory.CreateDirectory(Path.Combine(root, "blobs"));
        var files = new List<ManifestFile>();
        foreach (var (relative, path) in GameFiles(game))
        {
            var sha256 = await Hashing.Sha256FileAsync(path).ConfigureAwait(false);
            var blob = $"blobs/{sha256}.zst";
            var blobPath = Path.Combine(root, blob);
            await using (var input = File.OpenRead(path))
            await using (var output = File.Create(blobPath))
            await using (var compressor = new CompressionStream(output))
            {
                await input.CopyToAsync(compressor).ConfigureAwait(false);
            }
            files.Add(new ManifestFile(
                relative,
                new FileInfo(path).Length,
                sha256,
                blob,
                new FileInfo(blobPath).Length,
                await Hashing.Sha256FileAsync(blobPath).ConfigureAwait(false),
                "zstd"));
        }
        return new GameManifest(
            1,
            version,
            version,
            "",
            exe,
            "",
            DateTimeOffset.UtcNow.ToString("O"),
            files.Sum(file => file.SizeBytes),
            files.Count,
            files);
    }

    /// <summary>
    /// A .tncd for each file present in both folders whose content differs: COPY of the common
    /// prefix, INSERT of the middle, COPY of the common suffix.
    /// </summary>
    private static async Task<List<UpdatePatchFile>> WritePatchesAsync(string root, string previous, string game)
    {
        Directory.CreateDirectory(Path.Combine(root, "patches"));
        var patches = new List<UpdatePatchFile>();
        foreach (var (relative, path) in GameFiles(game))
        {
            var previousPath = Path.Combine(previous, relative);
            if (!File.Exists(previousPath))
            {
                continue;
            }
            var source = await File.ReadAllBytesAsync(previousPath).ConfigureAwait(false);
            var target = await File.ReadAllBytesAsync(path).ConfigureAwait(false);
            if (source.AsSpan().SequenceEqual(target))
            {
                continue;
            }

            var prefix = source.AsSpan().CommonPrefixLength(target);
            var suffix = 0;
            while (suffix < Math.Min(source.Length, target.Length) - prefix
                   && source[^(suffix + 1)] == target[^(suffix + 1)])
            {
                suffix++;
            }
            var middle = target.AsMemory(prefix, target.Length - prefix - suffix);

            var ops = new MemoryStream();
            ops.WriteByte(0);
            WriteInt64(ops, 0);
            WriteInt64(ops, prefix);
            ops.WriteByte(1);
            WriteInt64(ops, middle.Length);
            ops.Write(middle.Span);
            ops.WriteByte(0);
            WriteInt64(ops, source.Length - suffix);
            WriteInt64(ops, suffix);

            var fromSha256 = Hashing.Sha256Bytes(source);
            var toSha256 = Hashing.Sha256Bytes(target);
            var patch = new MemoryStream();
            patch.Write("TNCD"u8);
            WriteInt64(patch, source.Length);
            patch.Write(Convert.FromHexString(fromSha256));
            WriteInt64(patch, target.Length);
            patch.Write(Convert.FromHexString(toSha256));
            patch.Write(new Compressor().Wrap(ops.ToArray()));
            var patchBytes = patch.ToArray();

            var patchPath = $"patches/{fromSha256}-{toSha256}.tncd";
            await File.WriteAllBytesAsync(Path.Combine(root, patchPath), patchBytes).ConfigureAwait(false);
            patches.Add(new UpdatePatchFile(
                relative, fromSha256, toSha256, patchPath, patchBytes.Length, Hashing.Sha256Bytes(patchBytes)));
        }
        return patches;
    }

    /// <summary>The update.json sidecar: a DER ECDSA P-256 signature of the exact bytes, made with the
    /// development key beside this stand-in.</summary>
    private static SignatureSidecar Sign(byte[] updateBytes)
    {
        using var key = ECDsa.Create();
        key.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "release-signing-private.pem")));
        var signature = key.SignData(updateBytes, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        return new SignatureSidecar(1, SignatureVerifier.ExpectedAlg, Convert.ToBase64String(signature));
    }

    private static IEnumerable<(string Relative, string Path)> GameFiles(string game) =>
        Directory.EnumerateFiles(game, "*", SearchOption.AllDirectories)
            .Select(path => (Path.GetRelativePath(game, path).Replace(Path.DirectorySeparatorChar, '/'), path))
            .OrderBy(file => file.Item1, StringComparer.Ordinal);

    private static async Task<byte[]> WriteJsonAsync<T>(string root, string relative, T value)
    {
        var path = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value, Json.Options);
        await File.WriteAllBytesAsync(path, bytes).ConfigureAwait(false);
        return bytes;
    }

    private static void WriteInt64(Stream stream, long value)
    {
        Span<byte> bytes = stackalloc byte[8];
        BinaryPrimitives.WriteInt64LittleEndian(bytes, value);
        stream.Write(bytes);
    }
}

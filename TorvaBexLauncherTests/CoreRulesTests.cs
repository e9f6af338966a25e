/*
 * Unit tests for the launcher core's pure rules: plan totals, disk-space sizing, version ordering,
 * the single-operation gate, install-state persistence, disk-full detection and signature
 * checking. Each test builds its inputs directly and touches the disk only through fresh temp
 * directories.
 */
using System.Security.Cryptography;
using System.Text;
using TorvaBex.Launcher.Core;

namespace TorvaBex.Launcher.Tests;

public class CoreRulesTests
{
    /// <summary>
    /// Builds a ManifestFile whose hashes and blob path are derived from its path, so files differ
    /// only in the two sizes that the plan and disk rules read.
    /// </summary>
    private static ManifestFile File(string path, long size, long blobBytes) =>
        new(path, size, "sha-" + path, $"blobs/{path}.zst", blobBytes, "blobsha-" + path, "zstd");

    [Fact]
    public void UpdatePlanTotalsCountPatchesAndBlobsButNotKeptFiles()
    {
        var plan = new UpdatePlan([
            new FileAction(File("kept", 100, 40), FileActionKind.Keep),
            new FileAction(File("patched", 200, 80), FileActionKind.Patch,
                new UpdatePatchFile("patched", "a", "b", "patches/p.tncd", 10, "c")),
            new FileAction(File("downloaded", 300, 120), FileActionKind.DownloadBlob),
        ]);

        // Worked: the kept file adds 0, the patched file adds its patch's 10 bytes, not its
        // 80-byte blob, and the downloaded file adds its 120-byte blob, for 130.
        Assert.Equal(10 + 120, plan.TotalTransferBytes);
        // Each non-kept file adds its transfer plus its installed size: (10 + 200) + (120 + 300) =
        // 630. The kept file's 100 is left out.
        Assert.Equal(10 + 200 + 120 + 300, plan.TotalWorkBytes);
    }

    [Fact]
    public void DiskSpaceOfKeptFilesIsOnlyTheSlack()
    {
        var plan = new UpdatePlan([new FileAction(File("kept", 1000, 500), FileActionKind.Keep)]);

        // A kept file writes nothing, so the result is exactly the slack passed in (7). The plan
        // overload needs a real directory to size against.
        Assert.Equal(7, DiskSpaceEstimator.RequiredFreeBytes(Directory.CreateTempSubdirectory().FullName, plan, 7));
    }

    [Fact]
    public void DiskSpacePeaksAndBounds()
    {
        // Patch peak 10 + 100 against retained-blob peak 50 + 100, then the other way round.
        Assert.Equal(150 + 7, DiskSpaceEstimator.CalculateRequiredFreeBytes([new DiskActionEstimate(100, 100, 50, 0, 10)], 7));
        Assert.Equal(20 + 100 + 7, DiskSpaceEstimator.CalculateRequiredFreeBytes([new DiskActionEstimate(100, 100, 10, 0, 60, 40)], 7));
        // A plan that only shrinks files needs nothing beyond the slack.
        Assert.Equal(7, DiskSpaceEstimator.CalculateRequiredFreeBytes([new DiskActionEstimate(500, 0, 0)], 7));
        // A negative size is refused with an exception rather than clamped to zero.
        Assert.Throws<ArgumentOutOfRangeException>(() =>
            DiskSpaceEstimator.CalculateRequiredFreeBytes([new DiskActionEstimate(0, -1, 0)], 7));
    }

    [Fact]
    public void SemVerComparesNumbersAndPrereleases()
    {
        // Components compare as numbers, so 10 ranks above 9 where a string comparison would not.
        Assert.True(SemVer.Compare("1.10.0", "1.9.0") > 0);
        // A prerelease sorts below the same version without one.
        Assert.True(SemVer.Compare("1.0.0-rc.1", "1.0.0") < 0);
        // A missing component counts as zero, so the two-part version equals its three-part form.
        Assert.Equal(0, SemVer.Compare("1.2", "1.2.0"));
    }

    [Fact]
    public void OperationGateAdmitsOneLeaseAndASecondDisposeReleasesNothing()
    {
        var gate = new LauncherOperationGate();
        Assert.True(gate.TryEnter(out var first));
        // While a lease is held, a second TryEnter fails and hands back null.
        Assert.False(gate.TryEnter(out var refused));
        Assert.Null(refused);

        first!.Dispose();
        Assert.True(gate.TryEnter(out _));
        // Disposing the first lease a second time must not free the lease taken just above, which
        // the next two asserts check.
        first.Dispose();

        Assert.True(gate.IsActive);
        Assert.False(gate.TryEnter(out _));
    }

    [Fact]
    public async Task InstallStateRoundTripsAndACorruptFileLoadsAsNull()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var state = new InstallState { Version = "1.2.3" };
        state.Files["data/level.pak"] = "abc";
        await state.SaveAsync(dir);

        var loaded = await InstallState.LoadAsync(dir);
        Assert.Equal("1.2.3", loaded!.Version);
        Assert.Equal("abc", loaded.Files["data/level.pak"]);

        // Overwrites the saved state with invalid JSON, and LoadAsync must return null rather than
        // throw.
        await System.IO.File.WriteAllTextAsync(Path.Combine(dir, InstallState.FileName), "{ not json");
        Assert.Null(await InstallState.LoadAsync(dir));
    }

    [Fact]
    public void DiskFullIsFoundInsideWrappingExceptions()
    {
        var diskFull = new IOException("full", unchecked((int)0x80070070));

        // The disk-full IOException is found two levels down, inside an AggregateException that is
        // inside a LauncherException.
        Assert.True(DiskFullDetector.IsDiskFull(new LauncherException("X", "wrapped", new AggregateException(diskFull))));
        // An IOException without that HResult is not treated as disk full.
        Assert.False(DiskFullDetector.IsDiskFull(new IOException("other")));
    }

    [Fact]
    public void SignatureVerifierAcceptsOnlyAValidSidecar()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var verifier = new SignatureVerifier(key.ExportSubjectPublicKeyInfoPem());
        var document = Encoding.UTF8.GetBytes("{\"schemaVersion\":1}");
        byte[] Sidecar(string alg, string value) =>
            Encoding.UTF8.GetBytes($"{{\"schemaVersion\":1,\"alg\":\"{alg}\",\"value\":\"{value}\"}}");
        // Signs in DER form with the private half of the key whose public PEM the verifier was
        // built from, so only this signature can pass.
        var signature = Convert.ToBase64String(
            key.SignData(document, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));

        verifier.VerifyOrThrow(document, Sidecar(SignatureVerifier.ExpectedAlg, signature));

        string Refused(byte[] bytes, byte[] sidecar) =>
            Assert.Throws<LauncherException>(() => verifier.VerifyOrThrow(bytes, sidecar)).Code;
        // A wrong alg and a value that is not base64 both fail as INVALID, since the sidecar
        // itself is malformed. A well-formed signature over altered bytes fails as REJECTED
        // instead.
        Assert.Equal("SIGNING_SIGNATURE_INVALID", Refused(document, Sidecar("rsa-sha256", signature)));
        Assert.Equal("SIGNING_SIGNATURE_INVALID", Refused(document, Sidecar(SignatureVerifier.ExpectedAlg, "not*base64")));
        var changed = (byte[])document.Clone();
        // Flips one bit of byte 3, so the document no longer matches the signature made over the
        // original.
        changed[3] ^= 1;
        Assert.Equal("SIGNING_SIGNATURE_REJECTED", Refused(changed, Sidecar(SignatureVerifier.ExpectedAlg, signature)));
    }
}

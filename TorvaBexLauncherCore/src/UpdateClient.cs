using System.Text.Json;

namespace TorvaBex.Launcher.Core;

/// <summary>
/// Fetches update.json with its detached signature and the game manifest it names. Nothing in
/// update.json is read before its signature verifies, and the manifest is trusted only through the
/// signed hash.
/// </summary>
public sealed class UpdateClient
{
    /// <summary>A signature-checked update document and the manifest whose hash it vouches for.</summary>
    public sealed record VerifiedUpdate(UpdateDocument Update, GameManifest Manifest);

    private readonly HttpClient _httpClient;
    private readonly SignatureVerifier _verifier;
    private readonly string _updateJsonUrl;

    public UpdateClient(HttpClient httpClient, SignatureVerifier verifier, string updateJsonUrl)
    {
        _httpClient = httpClient;
        _verifier = verifier;
        _updateJsonUrl = updateJsonUrl;
    }

    /// <exception cref="LauncherException">
    /// UPDATE_FETCH_FAILED for a non-success response (retryable, like an HttpRequestException);
    /// SIGNING_* or UPDATE_MANIFEST_HASH_MISMATCH when the release can't be trusted.
    /// </exception>
    public async Task<VerifiedUpdate> FetchAsync(CancellationToken cancellationToken = default)
    {
        var updateBytes = await GetBytesAsync(_updateJsonUrl, cancellationToken).ConfigureAwait(false);
        var signatureBytes = await GetBytesAsync(_updateJsonUrl + ".signature", cancellationToken).ConfigureAwait(false);
        // Verified on the exact bytes as received, before anything in them is parsed.
        _verifier.VerifyOrThrow(updateBytes, signatureBytes);
        var update = JsonSerializer.Deserialize<UpdateDocument>(updateBytes, Json.Options)!;

        var manifestBytes = await GetBytesAsync(update.Game.ManifestUrl, cancellationToken).ConfigureAwait(false);
        var manifestSha256 = Hashing.Sha256Bytes(manifestBytes);
        if (manifestSha256 != update.Game.ManifestSha256)
        {
            throw new LauncherException(
                "UPDATE_MANIFEST_HASH_MISMATCH",
                $"Manifest {update.Game.ManifestUrl} hash {manifestSha256}, expected {update.Game.ManifestSha256}.");
        }
        return new VerifiedUpdate(update, JsonSerializer.Deserialize<GameManifest>(manifestBytes, Json.Options)!);
    }

    private async Task<byte[]> GetBytesAsync(string url, CancellationToken cancellationToken)
    {
        using var response = await _httpClient.GetAsync(url, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new LauncherException("UPDATE_FETCH_FAILED", $"GET {url} returned {(int)response.StatusCode}.");
        }
        return await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
    }
}

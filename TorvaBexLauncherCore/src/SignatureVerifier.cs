using System.Security.Cryptography;
using System.Text.Json;

namespace TorvaBex.Launcher.Core;

/// <summary>
/// Verifies update.json against the detached update.json.signature sidecar using the
/// embedded release public key, so a leaked update-manifest token cannot redirect an install
/// to an arbitrary host.
/// The wire format is a base64 DER-encoded ECDSA-P256/SHA-256 signature in the
/// sidecar's "value" field.
/// </summary>
public sealed class SignatureVerifier {
  /// <summary>The only signing algorithm accepted.</summary>
  public const string ExpectedAlg = "ecdsa-p256-sha256";

  private readonly ECDsa _publicKey;

  /// <exception cref="LauncherException">The embedded key is not importable (should be impossible for a healthy build).</exception>
  public SignatureVerifier(string publicKeyPem) {
    _publicKey = ECDsa.Create();
    try {
      _publicKey.ImportFromPem(publicKeyPem);
    } catch (Exception ex) {
      throw new LauncherException("SIGNING_PUBLIC_KEY_INVALID", "Embedded release public key is not valid PEM.", ex);
    }
  }

  /// <exception cref="LauncherException">
  /// The signature is malformed (SIGNING_SIGNATURE_INVALID) or does not verify against the embedded key (SIGNING_SIGNATURE_REJECTED).
  /// Either way the caller must refuse the update; nothing in update.json is trusted.
  /// </exception>
  public void VerifyOrThrow(ReadOnlySpan<byte> fileBytes, ReadOnlySpan<byte> sidecarBytes) {
    SignatureSidecar? sidecar;
    try {
      // A JSON "null" body deserializes to null without throwing and is caught by the check below.
      sidecar = JsonSerializer.Deserialize<SignatureSidecar>(sidecarBytes, Json.Options);
    } catch (JsonException ex) {
      throw new LauncherException("SIGNING_SIGNATURE_INVALID", "Signature sidecar is not valid JSON.", ex);
    }

    // An unknown or absent alg is refused before any decoding, so only ECDSA P-256 with SHA-256 is
    // ever tried.
    if (sidecar is null || sidecar.Alg != ExpectedAlg || string.IsNullOrEmpty(sidecar.Value)) {
      throw new LauncherException("SIGNING_SIGNATURE_INVALID", $"Signature sidecar must use alg '{ExpectedAlg}'.");
    }

    byte[] rawSignature;
    try {
      rawSignature = Convert.FromBase64String(sidecar.Value);
    } catch (FormatException ex) {
      throw new LauncherException("SIGNING_SIGNATURE_INVALID", "Signature value is not valid base64.", ex);
    }

    // The signature covers the exact update.json bytes as received; any reparsing or reformatting
    // before this call would make a valid signature fail.
    if (!_publicKey.VerifyData(fileBytes, rawSignature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)) {
      throw new LauncherException("SIGNING_SIGNATURE_REJECTED", "update.json signature does not verify. Refusing every update action.");
    }
  }
}

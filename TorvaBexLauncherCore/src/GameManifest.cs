using System.Text.Json.Serialization;

namespace TorvaBex.Launcher.Core;

/// <summary>
/// The manifest.json describing a shipped game build: its identity, totals and one entry per
/// installed file.
/// </summary>
public sealed record GameManifest(
  [property: JsonPropertyName("schemaVersion")] int SchemaVersion,
  [property: JsonPropertyName("version")] string Version,
  [property: JsonPropertyName("buildId")] string BuildId,
  [property: JsonPropertyName("plasticChangeset")] string PlasticChangeset,
  [property: JsonPropertyName("exeName")] string ExeName,
  [property: JsonPropertyName("dataFolderName")] string DataFolderName,
  [property: JsonPropertyName("generatedAt")] string GeneratedAt,
  [property: JsonPropertyName("totalBytes")] long TotalBytes,
  [property: JsonPropertyName("fileCount")] int FileCount,
  [property: JsonPropertyName("files")] IReadOnlyList<ManifestFile> Files);

/// <summary>One installed file and the blob it is downloaded from.</summary>
public sealed record ManifestFile(
  [property: JsonPropertyName("path")] string Path,
  [property: JsonPropertyName("sizeBytes")] long SizeBytes,
  [property: JsonPropertyName("sha256")] string Sha256,
  [property: JsonPropertyName("blob")] string Blob,
  [property: JsonPropertyName("blobBytes")] long BlobBytes,
  [property: JsonPropertyName("blobSha256")] string BlobSha256,
  [property: JsonPropertyName("compression")] string Compression);

/*
 * Records that bind a patch manifest from JSON with lowercase keys. The manifest holds a schema
 * number, sequence, creation and expiry times, a version and a list of files. Each file gives a
 * path, a size, a SHA-256 value and an optional blob.
 */
using System.Text.Json.Serialization;

namespace IxbeDor.Patching;

public sealed record PatchManifest(
    [property: JsonPropertyName("schema")] int Schema,
    [property: JsonPropertyName("sequence")] long Sequence,
    [property: JsonPropertyName("createdUtc")] DateTimeOffset CreatedUtc,
    [property: JsonPropertyName("expiresUtc")] DateTimeOffset ExpiresUtc,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("files")] IReadOnlyList<ManifestFile> Files);

public sealed record ManifestFile(
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("blob")] string? Blob);

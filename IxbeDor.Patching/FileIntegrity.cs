using System.Security.Cryptography;

namespace IxbeDor.Patching;

/// <summary>
/// Compares files on disk with their manifest entries and hashes downloads as they are copied.
/// </summary>
public static class FileIntegrity
{
    public static async Task<bool> MatchesAsync(string path, ManifestFile file, CancellationToken cancellationToken)
    {
        // Size is checked first, so a file whose length already differs is never hashed.
        if (!MatchesMetadata(path, file))
            return false;
        using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 131072, FileOptions.Asynchronous | FileOptions.SequentialScan);
        // The manifest size is the limit, so a file that grows while being read throws instead of
        // being hashed.
        var (_, digest) = await CopyAndHashAsync(input, Stream.Null, file.Size, null, cancellationToken).ConfigureAwait(false);
        return string.Equals(digest, file.Sha256, StringComparison.Ordinal);
    }

    public static bool MatchesMetadata(string path, ManifestFile file)
    {
        var info = new FileInfo(path);
        return info.Exists && info.Length == file.Size;
    }

    /// <summary>
    /// Returns the bytes copied and their SHA-256 in lowercase hex; more than maxBytes throws.
    /// </summary>
    public static async Task<(long Bytes, string Sha256)> CopyAndHashAsync(
        Stream input,
        Stream output,
        long maxBytes,
        IProgress<long>? progress,
        CancellationToken cancellationToken)
    {
        using var sha = SHA256.Create();
        var buffer = new byte[131072];
        long total = 0;
        int read;
        while ((read = await input.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
        {
            total += read;
            // This check runs before hashing and writing, so no byte past the limit reaches the
            // output.
            if (total > maxBytes)
                throw new InvalidDataException("Файл больше размера, указанного в манифесте.");
            sha.TransformBlock(buffer, 0, read, null, 0);
            await output.WriteAsync(buffer, 0, read, cancellationToken).ConfigureAwait(false);
            progress?.Report(total);
        }
        // Hash stays null until this zero-length final block completes the digest.
        sha.TransformFinalBlock(buffer, 0, 0);
        // The result is lowercase hex without dashes. MatchesAsync compares it ordinally, so
        // manifest hashes must use the same form.
        return (total, BitConverter.ToString(sha.Hash!).Replace("-", string.Empty).ToLowerInvariant());
    }
}

/*
 * Checks and parses a signed patch manifest in a fixed order: size limits first, then an ECDSA
 * P-256 signature over the exact received bytes, then strict JSON deserialization, then field
 * validation. Validate is public and can also run on an already parsed manifest. Sign produces
 * signatures in the same DER format and hash that VerifyAndParse accepts.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace IxbeDor.Patching;

public static partial class ManifestSecurity
{
    /// <summary>
    /// Property names must match case exactly, any JSON member without a matching property throws,
    /// and nesting deeper than 8 levels is rejected.
    /// </summary>
    private static readonly JsonSerializerOptions StrictJson = new()
    {
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 8
    };

    public static PatchManifest VerifyAndParse(
        ReadOnlySpan<byte> manifestBytes,
        ReadOnlySpan<byte> signature,
        string publicKeyPem,
        DateTimeOffset nowUtc,
        long minimumSequence = 0)
    {
        // Empty or oversized input is rejected before any cryptographic or parsing work is done.
        if (manifestBytes.Length > PatchConstants.MaxManifestBytes || manifestBytes.Length == 0)
            throw new InvalidDataException("Недопустимый размер манифеста.");
        if (signature.Length > PatchConstants.MaxSignatureBytes || signature.Length == 0)
            throw new InvalidDataException("Недопустимый размер подписи.");

        using var key = ECDsa.Create();
        key.ImportFromPem(publicKeyPem);
        // The key must be 256 bits and the signature must cover the raw bytes, so any byte change,
        // including whitespace, fails verification.
        if (key.KeySize != 256 || !key.VerifyData(
                manifestBytes,
                signature,
                HashAlgorithmName.SHA256,
                DSASignatureFormat.Rfc3279DerSequence))
        {
            throw new CryptographicException("Подпись манифеста недействительна.");
        }

        // Deserializes the same bytes that were verified; a literal JSON null yields null and is
        // rejected here.
        var manifest = JsonSerializer.Deserialize<PatchManifest>(manifestBytes.ToArray(), StrictJson)
            ?? throw new InvalidDataException("Пустой манифест.");
        Validate(manifest, nowUtc, minimumSequence);
        return manifest;
    }

    public static void Validate(PatchManifest manifest, DateTimeOffset nowUtc, long minimumSequence = 0)
    {
        if (manifest.Schema != 1)
            throw new InvalidDataException("Неподдерживаемая схема манифеста.");
        // Equal sequence is accepted: with minimumSequence 42, sequence 41 is rejected and 42
        // passes.
        if (manifest.Sequence < 1 || manifest.Sequence < minimumSequence)
            throw new InvalidDataException("Манифест устарел (sequence rollback).");
        // Allows up to 10 minutes of clock skew for the creation time.
        if (manifest.CreatedUtc > nowUtc.AddMinutes(10))
            throw new InvalidDataException("Манифест создан в будущем.");
        if (manifest.ExpiresUtc <= nowUtc || manifest.ExpiresUtc <= manifest.CreatedUtc)
            throw new InvalidDataException("Срок действия манифеста истёк.");
        // A manifest created at T that expires at T plus 31 days passes, while T plus 31 days and
        // 1 second fails.
        if (manifest.ExpiresUtc - manifest.CreatedUtc > TimeSpan.FromDays(31))
            throw new InvalidDataException("Слишком длительный срок действия манифеста.");
        if (string.IsNullOrWhiteSpace(manifest.Version) || manifest.Version.Length > 64 ||
            manifest.Version.Any(char.IsControl))
            throw new InvalidDataException("Недопустимая версия.");
        if (manifest.Files.Count > PatchConstants.MaxFiles)
            throw new InvalidDataException("Слишком много файлов.");

        // Paths differing only in case count as duplicates, so "Data/a.pak" and "data/A.pak" are
        // rejected together.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (var file in manifest.Files)
        {
            PathSecurity.ValidateManifestPath(file.Path);
            if (!paths.Add(file.Path))
                throw new InvalidDataException($"Дублирующийся путь: {file.Path}");
            if (file.Size is < 0 or > PatchConstants.MaxFileBytes)
                throw new InvalidDataException($"Недопустимый размер: {file.Path}");

            // The running total is checked after every file, so the loop stops at the first file
            // that pushes it past the limit; checked turns arithmetic overflow into
            // OverflowException.
            checked { total += file.Size; }
            if (total > PatchConstants.MaxTotalBytes)
                throw new InvalidDataException("Общий размер обновления превышает лимит.");
            // Exactly 64 lowercase hex characters are required, so an uppercase hash is rejected.
            if (!Sha256Regex().IsMatch(file.Sha256))
                throw new InvalidDataException($"Недопустимый SHA-256: {file.Path}");
            // The blob address is derived from the hash, so a hash beginning "ab" must have the
            // blob "blobs/ab/" followed by the full hash.
            var expected = "blobs/" + file.Sha256[..2] + "/" + file.Sha256;
            if (!string.Equals(file.Blob, expected, StringComparison.Ordinal))
                throw new InvalidDataException($"Неканонический адрес blob: {file.Path}");
        }
    }

    public static byte[] Sign(ReadOnlySpan<byte> manifestBytes, string privateKeyPem)
    {
        using var key = ECDsa.Create();
        key.ImportFromPem(privateKeyPem);
        if (key.KeySize != 256)
            throw new CryptographicException("Требуется ключ ECDSA P-256.");
        return key.SignData(
            manifestBytes,
            HashAlgorithmName.SHA256,
            DSASignatureFormat.Rfc3279DerSequence);
    }

    [GeneratedRegex("^[0-9a-f]{64}$", RegexOptions.CultureInvariant)]
    private static partial Regex Sha256Regex();
}

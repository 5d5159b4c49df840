using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using IxbeDor.Patching;

namespace IxbeDor.Tests;

public class ManifestAndMetadataTests
{
    private static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;
    /// <summary>
    /// 64 hex characters, the length of a SHA-256 digest.
    /// </summary>
    private static readonly string Hash = new('a', 64);

    private static PatchManifest Manifest(params ManifestFile[] files) =>
        new(1, 5, Now.AddMinutes(-1), Now.AddDays(7), "2.5.5", files);

    /// <summary>
    /// Size 3. The lowercase "aa" blob prefix is what the last rule test turns upper case.
    /// </summary>
    private static ManifestFile File(string path) => new(path, 3, Hash, "blobs/aa/" + Hash);

    [Fact]
    public void SignedManifestIsVerifiedAndParsed()
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(Manifest(File("system/a.bin")));
        var signature = ManifestSecurity.Sign(bytes, PatchServer.Key.ExportPkcs8PrivateKeyPem());

        var manifest = ManifestSecurity.VerifyAndParse(bytes, signature, PatchServer.PublicKeyPem, Now, minimumSequence: 5);

        Assert.Equal("2.5.5", manifest.Version);
        Assert.Equal("system/a.bin", Assert.Single(manifest.Files).Path);
    }

    [Fact]
    public void ManifestRulesRefuseForgedStaleAndMalformedManifests()
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(Manifest(File("system/a.bin")));
        using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var forged = ManifestSecurity.Sign(bytes, otherKey.ExportPkcs8PrivateKeyPem());
        // A signature from another P-256 key fails as CryptographicException, not
        // InvalidDataException.
        Assert.Throws<CryptographicException>(() => ManifestSecurity.VerifyAndParse(bytes, forged, PatchServer.PublicKeyPem, Now));

        var signature = ManifestSecurity.Sign(bytes, PatchServer.Key.ExportPkcs8PrivateKeyPem());
        // A valid signature on sequence 5 is still refused when at least 6 is required.
        Assert.Throws<InvalidDataException>(() => ManifestSecurity.VerifyAndParse(bytes, signature, PatchServer.PublicKeyPem, Now, minimumSequence: 6));
        // An empty file list, checked a day after the seven-day expiry.
        Assert.Throws<InvalidDataException>(() => ManifestSecurity.Validate(Manifest(), Now.AddDays(8)));
        // Paths that differ only in case count as duplicates.
        Assert.Throws<InvalidDataException>(() => ManifestSecurity.Validate(Manifest(File("data/a.bin"), File("Data/A.bin")), Now));
        // A blob path whose prefix is upper case is refused.
        Assert.Throws<InvalidDataException>(() => ManifestSecurity.Validate(Manifest(File("data/a.bin") with { Blob = "blobs/AA/" + Hash }), Now));
    }

    [Fact]
    public void NewsAndStatusAreParsedAndUnknownFieldsRefused()
    {
        var news = NativeMetadata.ParseNews(Encoding.UTF8.GetBytes(
            """[{"title":"Патч","body":"Текст","publishedUtc":"2026-12-01T10:00:00Z"},{"title":"B","body":"C"}]"""));
        var status = NativeMetadata.ParseStatus(Encoding.UTF8.GetBytes("""{"state":"online","message":"OK","online":42}"""));

        Assert.Equal(new DateTimeOffset(2026, 12, 1, 10, 0, 0, TimeSpan.Zero), news[0].PublishedUtc);
        Assert.Null(news[1].PublishedUtc);
        Assert.Equal(new ServerStatus("online", "OK", 42), status);
        // An unknown field such as "players" is refused rather than ignored.
        Assert.Throws<InvalidDataException>(() => NativeMetadata.ParseStatus(Encoding.UTF8.GetBytes(
            """{"state":"online","message":"OK","players":1}""")));
    }
}

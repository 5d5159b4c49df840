using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using IxbeDor.Patching;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace IxbeDor.Tests;

/// <summary>
/// A loopback HTTPS patch server for the tests: Kestrel serves Files by relative path, with a
/// self-signed certificate that is trusted for the run.
/// </summary>
internal sealed class PatchServer : IAsyncDisposable
{
    public static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    public static readonly string PublicKeyPem = Key.ExportSubjectPublicKeyInfoPem();
    private static readonly Lazy<X509Certificate2> Certificate = new(TrustNewCertificate);
    private readonly WebApplication _app;

    private PatchServer(WebApplication app) => _app = app;

    public Dictionary<string, byte[]> Files { get; } = new();

    public Uri BaseAddress => new(_app.Urls.Single().Replace("127.0.0.1", "localhost") + "/");

    public static async Task<PatchServer> StartAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel =>
            kestrel.Listen(IPAddress.Loopback, 0, listen => listen.UseHttps(Certificate.Value)));
        var app = builder.Build();
        var server = new PatchServer(app);
        // No Content-Length is set, so size limits are met while the body is read.
        app.Run(async context =>
        {
            if (server.Files.TryGetValue(context.Request.Path.Value!.TrimStart('/'), out var body))
                await context.Response.Body.WriteAsync(body);
            else
                context.Response.StatusCode = 404;
        });
        await app.StartAsync();
        return server;
    }

    public PatchEngine Engine(string root) => new(root, new SecureHttpClient(BaseAddress), PublicKeyPem);

    /// <summary>
    /// Serves a manifest signed with Key for these files, with their blobs.
    /// </summary>
    public void Publish(long sequence, params (string Path, string Content)[] files)
    {
        var entries = files.Select(file =>
        {
            var bytes = Encoding.UTF8.GetBytes(file.Content);
            var hash = Convert.ToHexStringLower(SHA256.HashData(bytes));
            var blob = $"blobs/{hash[..2]}/{hash}";
            Files[blob] = bytes;
            return new ManifestFile(file.Path, bytes.Length, hash, blob);
        }).ToList();
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new PatchManifest(
            1, sequence, DateTimeOffset.UtcNow.AddMinutes(-1), DateTimeOffset.UtcNow.AddDays(7), "2.5." + sequence, entries));
        Files[PatchConstants.ManifestName] = manifest;
        Files[PatchConstants.SignatureName] = ManifestSecurity.Sign(manifest, Key.ExportPkcs8PrivateKeyPem());
    }

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();

    [DllImport("libc", EntryPoint = "setenv")]
    private static extern int SetNativeEnvironmentVariable(string name, string value, int overwrite);

    /// <summary>
    /// .NET on Linux doesn't trust the current user's Root store for TLS (seen here), so the
    /// certificate goes into a folder of its own, which SSL_CERT_DIR names for this test process
    /// before its first TLS connection; the folder is deleted when the run ends.
    /// </summary>
    private static X509Certificate2 TrustNewCertificate()
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        var trusted = Directory.CreateTempSubdirectory("ixbedor-ca-").FullName;
        File.WriteAllText(Path.Combine(trusted, "patch-server.pem"), created.ExportCertificatePem());
        SetNativeEnvironmentVariable("SSL_CERT_DIR", trusted, 1);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(trusted, recursive: true);
        return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
    }
}

/// <summary>
/// A new game root under the temporary folder, deleted afterwards.
/// </summary>
public abstract class TempRootTest : IDisposable
{
    protected readonly string Root = Directory.CreateTempSubdirectory("ixbedor-").FullName;

    protected string PathOf(string relativePath) => Path.Combine(Root, relativePath);

    protected void Write(string relativePath, string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PathOf(relativePath))!);
        File.WriteAllText(PathOf(relativePath), content);
    }

    public void Dispose() => Directory.Delete(Root, recursive: true);
}

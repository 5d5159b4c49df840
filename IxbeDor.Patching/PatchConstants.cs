/*
 * Holds shared names and limits for the patch channel, the byte and count caps that
 * ManifestSecurity and NativeMetadata enforce, the name exclusion lists, and a test for which
 * top-level directories always need hashing.
 */
namespace IxbeDor.Patching;

public static class PatchConstants
{
    public const string ChannelId = "v2-stable";
    public static readonly Uri Endpoint = new("https://patch.game.example/v2/stable/", UriKind.Absolute);
    public const string ManifestName = "manifest.json";
    public const string SignatureName = "manifest.sig";
    public const string NewsName = "news.json";
    public const string StatusName = "status.json";

    /// <summary>
    /// In bytes: 8 MiB for the manifest, 128 KiB for metadata, 4 GiB per file and 64 GiB in total.
    /// </summary>
    public const int MaxManifestBytes = 8 * 1024 * 1024;
    public const int MaxSignatureBytes = 1024;
    public const int MaxMetadataBytes = 128 * 1024;
    public const int MaxFiles = 100_000;
    public const int MaxPathLength = 240;
    public const long MaxFileBytes = 4L * 1024 * 1024 * 1024;
    public const long MaxTotalBytes = 64L * 1024 * 1024 * 1024;
    public const int MaxRedirects = 3;

    public static readonly string[] ExcludedTopLevelNames =
    {
        "launcher", ".patch", "logs", "screenshots"
    };

    public static readonly string[] ExcludedUserSettingNames =
    {
        "user.ini", "user.cfg", "system.ini", "settings.ini", "settings.json",
        "options.ini", "account.ini", "checkid.txt", "username.txt"
    };

    private static readonly HashSet<string> AlwaysHashedTopLevelDirectories = new(StringComparer.OrdinalIgnoreCase)
    {
        "system", "scripts", "flash", "font", "shader"
    };

    /// <summary>
    /// Compares the text before the first '/' case-insensitively, so "Shader/fx/a.bin" returns
    /// true, and a path with no slash is compared whole; a backslash is not treated as a separator.
    /// </summary>
    public static bool RequiresHashOnCurrentRelease(string manifestPath)
    {
        var separator = manifestPath.IndexOf('/');
        var root = separator < 0 ? manifestPath : manifestPath[..separator];
        return AlwaysHashedTopLevelDirectories.Contains(root);
    }
}

namespace IxbeDor.Patching;

/// <summary>
/// Language packs: locale/&lt;culture&gt;/ under the game root is laid out like the root itself, and
/// applying a pack copies each of its files over the same path under the root.
/// </summary>
public static class ClientLocale
{
    public static bool IsSupportedCulture(string culture) => culture is "ru-RU" or "en-US";

    public static bool TryValidateAvailable(string root, string culture, out string? reason)
    {
        reason = null;
        if (!IsSupportedCulture(culture))
            reason = "Язык не поддерживается: " + culture;
        else if (PackDirectory(root, culture) is var pack &&
                 (!Directory.Exists(pack) || !Directory.EnumerateFiles(pack, "*", SearchOption.AllDirectories).Any()))
            reason = "Языковой пакет не найден или пуст: locale/" + culture;
        return reason is null;
    }

    public static async Task ApplyAtomicallyAsync(string root, string culture, CancellationToken cancellationToken)
    {
        if (!TryValidateAvailable(root, culture, out var reason))
            throw new InvalidDataException(reason);
        var pack = PackDirectory(root, culture);
        // Each file is replaced atomically, but cancelling midway leaves the files already copied
        // in place.
        foreach (var source in Directory.EnumerateFiles(pack, "*", SearchOption.AllDirectories))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The pack path plus one separator is cut off and separators become '/', so manifest
            // path rules apply. For example, ".../locale/en-US/data/text.txt" gives
            // "data/text.txt".
            var relativePath = source.Substring(pack.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
            PathSecurity.ValidateManifestPath(relativePath);
            // A symlink at the destination is refused, so a pack can never write through a link to
            // its target.
            var destination = PathSecurity.ResolveUnderRoot(root, relativePath, allowLeafSymlink: false);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            var bytes = await File.ReadAllBytesAsync(source, cancellationToken).ConfigureAwait(false);
            await AtomicFile.WriteAsync(destination, bytes, cancellationToken).ConfigureAwait(false);
        }
    }

    private static string PackDirectory(string root, string culture) => Path.Combine(Path.GetFullPath(root), "locale", culture);
}

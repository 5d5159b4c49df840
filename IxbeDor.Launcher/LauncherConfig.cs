/*
 * Stores the launcher's language choice as JSON in launcher\settings.json under the application
 * folder. Load never throws: a missing, oversized, unreadable or unsupported file yields the ru-RU
 * default. SaveAtomically validates the language, checks the folder and any existing file with
 * PathSecurity, writes a uniquely named temporary file flushed to disk, and then moves it over the
 * target.
 */
using System.Text.Json;
using IxbeDor.Patching;

namespace IxbeDor.Launcher;

internal sealed record LauncherConfig(string Language)
{
    private static string Root => Path.TrimEndingDirectorySeparator(Path.GetFullPath(AppContext.BaseDirectory));
    private static string DirectoryName => Path.Combine(Root, "launcher");
    private static string PathName => Path.Combine(DirectoryName, "settings.json");

    public static LauncherConfig Load()
    {
        try
        {
            if (!File.Exists(PathName))
            {
                return new LauncherConfig("ru-RU");
            }

            var content = File.ReadAllBytes(PathName);
            // A file over 4096 bytes, say 5000, is not parsed and falls back to ru-RU.
            if (content.Length > 4096)
            {
                return new LauncherConfig("ru-RU");
            }

            // JSON null deserializes to null, which the next check turns into the default.
            var configuration = JsonSerializer.Deserialize<LauncherConfig>(content);
            return configuration is not null && ClientLocale.IsSupportedCulture(configuration.Language)
                ? configuration
                : new LauncherConfig("ru-RU");
        }
        catch
        {
            return new LauncherConfig("ru-RU");
        }
    }

    public void SaveAtomically()
    {
        if (!ClientLocale.IsSupportedCulture(Language))
        {
            throw new InvalidDataException("Unsupported launcher language.");
        }

        Directory.CreateDirectory(DirectoryName);
        PathSecurity.EnsureNoReparsePoints(Root, DirectoryName);
        if (File.Exists(PathName))
        {
            PathSecurity.EnsureNoReparsePoints(Root, PathName);
        }

        var content = JsonSerializer.SerializeToUtf8Bytes(this);
        var temporaryName = Path.Combine(DirectoryName, $"settings.{Guid.NewGuid():N}.tmp");
        try
        {
            using (var output = new FileStream(temporaryName, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                output.Write(content);
                output.Flush(flushToDisk: true);
            }

            // Checked again right before the move, once the write has completed.
            PathSecurity.EnsureNoReparsePoints(Root, DirectoryName);
            File.Move(temporaryName, PathName, overwrite: true);
        }
        finally
        {
            // The temporary file is still present only if the write or the move failed.
            if (File.Exists(temporaryName))
            {
                File.Delete(temporaryName);
            }
        }
    }
}

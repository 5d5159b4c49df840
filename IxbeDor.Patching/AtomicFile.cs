namespace IxbeDor.Patching;

internal static class AtomicFile
{
    /// <summary>
    /// Writes to a temporary file, flushes it to disk, then renames it over the target, as
    /// PatchJournal.SaveAsync does, so a crash leaves either the old or the new file whole.
    /// </summary>
    public static async Task WriteAsync(string path, byte[] bytes, CancellationToken cancellationToken)
    {
        var temp = path + ".tmp";
        await File.WriteAllBytesAsync(temp, bytes, cancellationToken).ConfigureAwait(false);
        using (var file = new FileStream(temp, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            file.Flush(flushToDisk: true);
        }

        File.Move(temp, path, overwrite: true);
    }
}

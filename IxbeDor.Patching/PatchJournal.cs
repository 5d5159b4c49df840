/*
 * Keeps a journal of file replacements under a root so that an unfinished patch can be undone.
 * Each session gets its own work directory under ".patch", holding the journal and backups of the
 * files it replaced. InstallAsync saves the journal before it moves any file and saves it again
 * after the move. Commit deletes the work directory and keeps the new files. RollbackAsync, also
 * run by RecoverAllAsync for leftover sessions, works through the entries newest first and puts
 * the originals back.
 */
using System.Text.Json;

namespace IxbeDor.Patching;

public sealed class PatchJournal
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };
    private readonly string _root;
    private readonly string _workRoot;
    private readonly string _backupRoot;
    private readonly string _journalPath;
    private JournalState _state;

    /// <summary>
    /// The root is made absolute here, but workRoot is used as given.
    /// </summary>
    private PatchJournal(string root, string workRoot, JournalState state)
    {
        _root = Path.GetFullPath(root);
        _workRoot = workRoot;
        _backupRoot = Path.Combine(workRoot, "backup");
        _journalPath = Path.Combine(workRoot, "journal.json");
        _state = state;
    }

    public static async Task<PatchJournal> CreateAsync(string root, CancellationToken cancellationToken)
    {
        // The "txn-" prefix is the pattern RecoverAllAsync searches for, and the GUID keeps two
        // sessions started in the same second apart.
        var id = $"txn-{DateTime.UtcNow:yyyyMMddHHmmss}-{Guid.NewGuid():N}";
        var work = Path.Combine(Path.GetFullPath(root), ".patch", id);
        Directory.CreateDirectory(Path.Combine(work, "backup"));
        var journal = new PatchJournal(root, work, new JournalState(id, []));
        // A crash between creating the directory and this first save leaves a session with no
        // journal, which RecoverAllAsync deletes outright.
        await journal.SaveAsync(cancellationToken).ConfigureAwait(false);
        return journal;
    }

    public async Task InstallAsync(
        string relativePath,
        string stagedPath,
        CancellationToken cancellationToken)
    {
        var destination = PathSecurity.ResolveUnderRoot(_root, relativePath, allowLeafSymlink: true);
        var backup = PathSecurity.ResolveUnderRoot(_backupRoot, relativePath, allowLeafSymlink: true);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        PathSecurity.EnsureNoReparsePoints(_root, Path.GetDirectoryName(destination)!);
        var hadOriginal = File.Exists(destination);
        // A path installed earlier in this session already has its original in the backup; the
        // file now at destination is that earlier install, so it is deleted rather than backed up.
        var replacesEarlier = hadOriginal && File.Exists(backup);
        // The entry is saved with Installed false before anything moves, so an interrupted install
        // is still rolled back. For a second install of a.txt, this entry gets HadOriginal false:
        // its rollback only deletes, and the first entry, undone later, restores the original.
        _state.Entries.Add(new JournalEntry(relativePath, hadOriginal && !replacesEarlier, false));
        await SaveAsync(cancellationToken).ConfigureAwait(false);
        if (replacesEarlier)
        {
            File.Delete(destination);
        }
        else if (hadOriginal)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
            // The original moves into the backup tree at the same relative path.
            File.Move(destination, backup, overwrite: false);
        }

        // With overwrite false, the move throws if a file has reappeared at the destination since
        // the checks.
        File.Move(stagedPath, destination, overwrite: false);
        _state.Entries[^1] = _state.Entries[^1] with { Installed = true };
        await SaveAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task RollbackAsync(CancellationToken cancellationToken)
    {
        foreach (var entry in _state.Entries.AsEnumerable().Reverse())
        {
            var destination = PathSecurity.ResolveUnderRoot(_root, entry.RelativePath, allowLeafSymlink: true);
            var backup = PathSecurity.ResolveUnderRoot(_backupRoot, entry.RelativePath, allowLeafSymlink: true);
            // The only file kept is one with HadOriginal true, Installed false and no backup,
            // because in that case the original never moved and is still in place.
            if (File.Exists(destination) && (entry.Installed || !entry.HadOriginal || File.Exists(backup)))
            {
                File.Delete(destination);
            }

            if (entry.HadOriginal && File.Exists(backup))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                File.Move(backup, destination, overwrite: false);
            }
        }

        await Task.CompletedTask;
        // Cleanup deletes the journal, so a finished rollback is not repeated on the next
        // recovery.
        Cleanup();
    }

    public void Commit() => Cleanup();

    /// <summary>Ищет незавершённые сессии в корне патча и возвращает прежнее состояние.</summary>
    public static async Task RecoverAllAsync(
        string root,
        CancellationToken cancellationToken = default)
    {
        var sessions = Path.Combine(Path.GetFullPath(root), ".patch");
        if (!Directory.Exists(sessions))
        {
            return;
        }

        foreach (var directory in Directory.EnumerateDirectories(
                     sessions, "txn-*", SearchOption.TopDirectoryOnly))
        {
            var journal = Path.Combine(directory, "journal.json");
            if (!File.Exists(journal))
            {
                Directory.Delete(directory, recursive: true);
                continue;
            }

            var bytes = await File.ReadAllBytesAsync(journal, cancellationToken).ConfigureAwait(false);
            // A journal over 4 MiB throws and stops the loop, so later sessions are left alone.
            if (bytes.Length > 4 * 1024 * 1024)
            {
                throw new InvalidDataException("Журнал обновления слишком велик.");
            }

            // A JSON null literal makes Deserialize return null and is treated as damage.
            var state = JsonSerializer.Deserialize<JournalState>(bytes, JsonOptions)
                ?? throw new InvalidDataException("Повреждён журнал обновления.");
            var pending = new PatchJournal(root, directory, state);
            await pending.RollbackAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task SaveAsync(CancellationToken cancellationToken)
    {
        // The journal is written to a side file, flushed to disk and then renamed over the old
        // one, so the journal file is replaced as a whole.
        var temp = _journalPath + ".tmp";
        var bytes = JsonSerializer.SerializeToUtf8Bytes(_state, JsonOptions);
        await File.WriteAllBytesAsync(temp, bytes, cancellationToken).ConfigureAwait(false);
        using (var file = new FileStream(temp, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            file.Flush(flushToDisk: true);
        }

        File.Move(temp, _journalPath, overwrite: true);
    }

    private void Cleanup()
    {
        if (Directory.Exists(_workRoot))
        {
            Directory.Delete(_workRoot, recursive: true);
        }

        // The shared ".patch" directory is removed only when no other session is left inside it.
        var patch = Path.GetDirectoryName(_workRoot);
        if (patch is not null
            && Directory.Exists(patch)
            && !Directory.EnumerateFileSystemEntries(patch).Any())
        {
            Directory.Delete(patch);
        }
    }
}

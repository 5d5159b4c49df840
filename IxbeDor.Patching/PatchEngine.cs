/*
 * Checks an installed game tree against a signed remote manifest and installs the files that
 * differ. CheckAsync downloads and verifies the manifest, then compares each listed file by full
 * hash or by metadata and returns the mismatches. ApplyAsync takes that manifest and list,
 * downloads each file into a fresh stage folder, checks its size and SHA-256, and only then
 * installs the files through a journal that is committed or rolled back. Both methods take the
 * update lock and recover leftover journals first. Each releases the lock when it returns, so the
 * lock is not held between the two calls.
 */
using System.Diagnostics;

namespace IxbeDor.Patching;

public sealed class PatchEngine
{
    private SecureHttpClient _http;

    private string _publicKeyPem;

    /// <summary>
    /// The root is made absolute once, so a relative gameRoot is fixed against the current
    /// directory at construction time.
    /// </summary>
    private readonly string _root;

    public PatchEngine(string gameRoot, SecureHttpClient http, string publicKeyPem)
    {
        _http = http;
        _publicKeyPem = publicKeyPem;
        _root = Path.GetFullPath(gameRoot);
    }

    public async Task<(PatchManifest, IReadOnlyList<ManifestFile>)> CheckAsync(bool repair, IProgress<PatchProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(_root);
        using FileStream updateLock = GameProcessGuard.AcquireUpdateLock(_root);
        // Journal recovery runs before state is loaded and files are compared, so the check sees
        // the tree as it is after any interrupted install is handled.
        await PatchJournal.RecoverAllAsync(_root, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        PatchState state = PatchStateStore.Load(_root);
        byte[] manifestBytes = await _http.GetBytesAsync(PatchConstants.ManifestName, PatchConstants.MaxManifestBytes, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        byte[] signature = await _http.GetBytesAsync(PatchConstants.SignatureName, PatchConstants.MaxSignatureBytes, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        PatchManifest manifest = ManifestSecurity.VerifyAndParse(manifestBytes, signature, _publicKeyPem, DateTimeOffset.UtcNow, state.Sequence);
        List<ManifestFile> changes = new List<ManifestFile>();
        // Example: without repair, stored sequence 5 against manifest sequence 6 hashes every
        // file. With the same sequence and version, only paths flagged by
        // RequiresHashOnCurrentRelease are hashed and the rest get a metadata check. Versions
        // compare ordinally, so "1.0" and "1.0 " count as different.
        bool verifyAllHashes = repair || state.Sequence != manifest.Sequence || !string.Equals(state.Version, manifest.Version, StringComparison.Ordinal);
        int done = 0;
        long lastProgressTimestamp = 0L;
        foreach (ManifestFile file in manifest.Files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string path = PathSecurity.ResolveUnderRoot(_root, file.Path, true);
            bool matches;
            if (verifyAllHashes || PatchConstants.RequiresHashOnCurrentRelease(file.Path))
            {
                matches = await FileIntegrity.MatchesAsync(path, file, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            }
            else
            {
                matches = FileIntegrity.MatchesMetadata(path, file);
            }
            if (!matches)
            {
                changes.Add(file);
            }
            done++;
            long now = Stopwatch.GetTimestamp();
            // Reports on the first file, on the last file, or once at least 100 ms have passed
            // since the last report. For example, 1000 files checked in 50 ms produce only two
            // reports.
            if (progress != null && (lastProgressTimestamp == 0L || done == manifest.Files.Count || Stopwatch.GetElapsedTime(lastProgressTimestamp, now) >= TimeSpan.FromMilliseconds(100.0)))
            {
                progress.Report(new PatchProgress(PatchPhase.Checking, file.Path, done, manifest.Files.Count, 0L, 0L));
                lastProgressTimestamp = now;
            }
        }
        // When every file already matches but the stored release differs, the state is advanced
        // here. Later checks can then use the cheaper metadata path. When some files differ, the
        // state is left for ApplyAsync to save.
        if (changes.Count == 0 && (state.Sequence != manifest.Sequence || state.Version != manifest.Version))
        {
            await PatchStateStore.SaveAsync(_root, new PatchState(manifest.Sequence, manifest.Version), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }
        return (manifest, changes);
    }

    /// <summary>
    /// Uses the caller's manifest and change list as given, without downloading or verifying them
    /// again.
    /// </summary>
    public async Task<PatchResult> ApplyAsync(PatchManifest manifest, IReadOnlyList<ManifestFile> changes, IProgress<PatchProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        using FileStream updateLock = GameProcessGuard.AcquireUpdateLock(_root);
        await PatchJournal.RecoverAllAsync(_root, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        // A new GUID folder keeps this run's staged files apart from any other stage folder under
        // .patch.
        string stage = Path.Combine(_root, ".patch", $"stage-{Guid.NewGuid():N}");
        Directory.CreateDirectory(stage);
        long totalBytes = changes.Sum(x => x.Size);
        long done = 0L;
        List<(ManifestFile File, string StagedPath)> staged = new List<(ManifestFile, string)>();
        try
        {
            int i = 0;
            foreach (ManifestFile file in changes)
            {
                cancellationToken.ThrowIfCancellationRequested();
                string destination = PathSecurity.ResolveUnderRoot(stage, file.Path, true);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                using Stream input = await _http.OpenAsync(file.Blob!, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                using FileStream output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 131072, FileOptions.WriteThrough | FileOptions.SequentialScan | FileOptions.Asynchronous);
                var (copiedBytes, digest) = await FileIntegrity.CopyAndHashAsync(input, output, file.Size, null, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                done += copiedBytes;
                progress?.Report(new PatchProgress(PatchPhase.Downloading, file.Path, i + 1, changes.Count, done, totalBytes));
                // Size and digest are checked after progress is reported, so a bad file's bytes
                // are already counted in done when the exception is thrown.
                if (copiedBytes != file.Size || !string.Equals(digest, file.Sha256, StringComparison.Ordinal))
                {
                    throw new InvalidDataException("Контрольная сумма загруженного файла не совпадает: " + file.Path);
                }
                staged.Add((file, destination));
                i++;
            }
            // The journal is created only after every download has passed its checks, so a failed
            // download never touches installed files.
            PatchJournal journal = await PatchJournal.CreateAsync(_root, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            bool committed = false;
            try
            {
                int installed = 0;
                foreach (var (file, destination) in staged)
                {
                    // The running-game check is repeated before each file. A game started midway
                    // makes the run fail, and the catch below rolls back.
                    GameProcessGuard.EnsureGameNotRunning(_root);
                    await journal.InstallAsync(file.Path, destination, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                    progress?.Report(new PatchProgress(PatchPhase.Installing, file.Path, ++installed, changes.Count, done, totalBytes));
                }
                journal.Commit();
                committed = true;
                // If saving fails after Commit, nothing is rolled back and the exception still
                // propagates. The next CheckAsync then sees a different sequence and hashes every
                // file.
                await PatchStateStore.SaveAsync(_root, new PatchState(manifest.Sequence, manifest.Version), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            }
            catch (Exception)
            {
                if (!committed)
                {
                    progress?.Report(new PatchProgress(PatchPhase.RollingBack, null, 0, changes.Count, done, totalBytes));
                    // CancellationToken.None lets rollback run to the end even when cancellation
                    // caused the failure.
                    await journal.RollbackAsync(CancellationToken.None).ConfigureAwait(continueOnCapturedContext: false);
                }
                throw;
            }
            progress?.Report(new PatchProgress(PatchPhase.Complete, null, changes.Count, changes.Count, done, totalBytes));
            return new PatchResult(manifest.Version, manifest.Sequence, changes.Count, done);
        }
        finally
        {
            // The stage folder is removed on every exit path, whether the run succeeds or fails.
            if (Directory.Exists(stage))
            {
                Directory.Delete(stage, recursive: true);
            }
        }
    }
}

/*
 * Plain records for the patch state, the result of a finished patch, and progress counts of files
 * and bytes.
 */
namespace IxbeDor.Patching;

public sealed record PatchState(long Sequence, string Version);

public sealed record PatchResult(
    string Version,
    long Sequence,
    int ChangedFiles,
    long DownloadedBytes);

public sealed record PatchProgress(
    PatchPhase Phase,
    string? Path,
    int FilesComplete,
    int FilesTotal,
    long BytesComplete,
    long BytesTotal);

using System.Text.Json;

namespace IxbeDor.Patching;

/// <summary>
/// The installed sequence and version, in launcher/patch-state.json under the game root.
/// </summary>
public static class PatchStateStore
{
    private static string PathFor(string root) => Path.Combine(Path.GetFullPath(root), "launcher", "patch-state.json");

    public static PatchState Load(string root)
    {
        var path = PathFor(root);
        // A missing state file means nothing is installed: sequence 0 and an empty version. A JSON
        // "null" throws.
        return File.Exists(path)
            ? JsonSerializer.Deserialize<PatchState>(File.ReadAllBytes(path)) ?? throw new InvalidDataException("Повреждён файл состояния обновления.")
            : new PatchState(0, "");
    }

    public static async Task SaveAsync(string root, PatchState state, CancellationToken cancellationToken)
    {
        var path = PathFor(root);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The atomic write means a crash leaves either the old state or the new, never half a
        // file.
        await AtomicFile.WriteAsync(path, JsonSerializer.SerializeToUtf8Bytes(state), cancellationToken).ConfigureAwait(false);
    }
}

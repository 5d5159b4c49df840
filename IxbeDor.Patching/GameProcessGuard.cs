using System.Diagnostics;

namespace IxbeDor.Patching;

/// <summary>
/// Keeps two launchers from updating at once and keeps updates off a running game.
/// </summary>
public static class GameProcessGuard
{
    /// <summary>
    /// The lock holds while the returned stream is open.
    /// </summary>
    public static FileStream AcquireUpdateLock(string root)
    {
        var directory = Path.Combine(Path.GetFullPath(root), "launcher");
        Directory.CreateDirectory(directory);
        try
        {
            return new FileStream(Path.Combine(directory, "update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException ex)
        {
            throw new IOException("Обновление уже выполняется другим экземпляром лаунчера.", ex);
        }
    }

    public static void EnsureGameNotRunning(string root)
    {
        var prefix = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
        foreach (var process in Process.GetProcessesByName("Game"))
        {
            using (process)
            {
                string? executable;
                try
                {
                    executable = process.MainModule?.FileName;
                }
                catch (Exception)
                {
                    // The process has ended or belongs to another user; neither is this game.
                    continue;
                }
                if (executable is not null && Path.GetFullPath(executable).StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Игра уже запущена. Закройте клиент и повторите попытку.");
            }
        }
    }
}

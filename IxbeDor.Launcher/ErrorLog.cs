using System.Text;

namespace IxbeDor.Launcher;

internal static class ErrorLog
{
    public static string LogDirectory => Path.Combine(AppContext.BaseDirectory, "logs");

    /// <summary>
    /// Appends one timestamped entry per call; the blank line after each entry separates them in
    /// the log file.
    /// </summary>
    public static void Write(Exception exception)
    {
        try
        {
            Directory.CreateDirectory(LogDirectory);
            var entry = $"[{DateTimeOffset.Now:O}] {exception}\r\n\r\n";
            File.AppendAllText(Path.Combine(LogDirectory, "launcher.log"), entry, new UTF8Encoding(false));
        }
        catch
        {
            // Logging failure must not turn one user-facing error into an unhandled startup failure.
        }
    }
}

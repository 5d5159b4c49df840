namespace IxbeDor.Launcher;

/// <summary>
/// What the .NET Windows Forms template generates and net48 lacks.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

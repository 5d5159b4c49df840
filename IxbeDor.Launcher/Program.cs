/*
 * Launcher entry point: it loads settings, applies their language, routes unhandled exceptions to
 * a dialog or log, and runs the main window unless another instance holds the named mutex.
 */
using System.Globalization;

namespace IxbeDor.Launcher;

internal static class Program
{
	[STAThread]
	private static void Main()
	{
		LauncherConfig launcherConfig = LauncherConfig.Load();
		CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo(launcherConfig.Language);
		ApplicationConfiguration.Initialize();
		// UI-thread exceptions go to ThreadException and the error dialog instead of ending the
		// process, while other threads' exceptions are only logged.
		Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
		Application.ThreadException += delegate(object _, ThreadExceptionEventArgs e)
		{
			ErrorDialog.Show(e.Exception);
		};
		AppDomain.CurrentDomain.UnhandledException += delegate(object _, UnhandledExceptionEventArgs e)
		{
			if (e.ExceptionObject is Exception exception)
			{
				ErrorLog.Write(exception);
			}
		};
		using Mutex mutex = new Mutex(initiallyOwned: true, "Local\\IxbeDor.Launcher.25", out var createdNew);
		// The message is in English only for en-US and in Russian otherwise.
		if (!createdNew)
		{
			MessageBox.Show((launcherConfig.Language == "en-US") ? "The launcher is already running." : "Лаунчер уже запущен.", "Piratia Online 2.5", MessageBoxButtons.OK, MessageBoxIcon.Information);
		}
		else
		{
			Application.Run(new MainForm());
		}
	}
}

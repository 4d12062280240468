using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// The start: the verbs that the app sends to itself (update install, elevated update, the
/// weekly maintenance) run without a window; otherwise the preferences and the language load,
/// the splash shows while the main window is built, and the main window runs.
/// </summary>
static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        if (args.Length > 0)
        {
            switch (args[0])
            {
                case "--update-install": return AppUpdater.RunInstallVerb(args.Length > 1 ? args[1] : "", !args.Contains("--no-reopen"));
                case "--update-elevated": return AppUpdater.RunElevatedUpdate(args.Length > 1 ? args[1] : "", args.Length > 2 ? args[2] : "");
                case "--windows-cleanup":
                    // The elevated worker of "Faxina do Windows": its exit code tells the page how it ended.
                    ExecutionControl.LastExitCode = 0;
                    try { WindowsCleanup.Run(args.Length > 1 ? args[1] : ""); } catch (ArgumentException) { return 1; }
                    return ExecutionControl.LastExitCode;
                case "--admin-work":
                    // The elevated copy of a change the window asked for in its request file (WorkRequest).
                    ExecutionControl.LastExitCode = 0;
                    try { WorkRequest.Carry(args.Length > 1 ? args[1] : ""); } catch (ArgumentException) { return 1; }
                    return ExecutionControl.LastExitCode;
                case "--maintenance":
                    // Windowless: a failure is kept as an error report instead of ending with a dialog.
                    try { ScheduledMaintenance.Run(); } catch (Exception ex) { ErrorReports.Capture(ex, false); return 1; }
                    return 0;
            }
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Without a handler, an error on the UI thread opens a modal dialog that hangs under Mono.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (s, e) => { ErrorReports.Capture(e.Exception, false); MainForm.Log(e.Exception); };
        AppDomain.CurrentDomain.UnhandledException += (s, e) => ErrorReports.Capture(e.ExceptionObject as Exception, e.IsTerminating);

        ProductPreferences prefs = ProductPreferences.Load();
        AppLanguage.Load();
        AppLanguage.WarmUp();
        PageGuide.Init();
        ApplyLook(prefs);
        SplashHandle splash = SplashScreen.ShowNow();
        AppUpdater.Cleanup();
        // Wi-Fi gamer mode left on by a run that ended without turning it off goes back now.
        try { WifiGamer.End(); } catch (Exception ex) { MainForm.Log(ex); }
        MainForm form = new MainForm(prefs);
        form.Shown += delegate { if (splash != null) splash.CloseSoon(); ErrorReports.UiStarted = true; };
        Application.Run(form);
        return 0;
    }

    /// <summary>The look and behaviour switches that the preferences hold.</summary>
    internal static void ApplyLook(ProductPreferences prefs)
    {
        Theme.Apply(prefs);
        Motion.On = prefs.Animations;
        MicaSurface.Enabled = prefs.Mica;
        StreamerMode.Active = prefs.StreamerMode;
        StreamerMode.UserName = prefs.UserName;
    }
}

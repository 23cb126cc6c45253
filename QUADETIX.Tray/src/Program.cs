using QUADETIX.Core;

namespace QUADETIX.Tray;

internal static class Program
{
    /// <summary>The action requested on the command line, if any.</summary>
    public static string? PendingAction { get; private set; }

    /// <summary>The tray's hand-over, registered again when a relaunch fails.</summary>
    private static Action? _handOver;

    /// <summary>Re-run the whole tool elevated, passing one action. An installer is made
    /// to be run, so "right-click -&gt; Run as administrator" is not an acceptable install
    /// ceremony. Instead a non-elevated run that would need elevation simply asks for it
    /// (the standard UAC prompt, decline-able) and the work is done in the elevated copy.
    /// Returns false when there is no way to relaunch, or elevation was declined, so
    /// callers keep showing the printed instructions.</summary>
    public static bool RelaunchElevatedFor(string action)
    {
        // Environment.ProcessPath can be null or empty when the running executable cannot be
        // located; there is then nothing to relaunch, so the caller keeps its printed
        // instructions.
        string? self = Environment.ProcessPath;
        if (string.IsNullOrEmpty(self)) return false;
        try
        {
            // This process holds the single-instance name, and its hand-over endpoint,
            // until it exits. Release both, or the elevated copy finds us and asks us
            // to yield.
            SingleInstance.Release();
            // UseShellExecute must be true for the "runas" verb to raise the UAC prompt. A
            // declined prompt surfaces as an exception and lands in the catch below, which takes
            // the instance name and the hand-over endpoint back, since this copy carries on.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = self,
                UseShellExecute = true,
                Verb = "runas",
                Arguments = "--elevated --" + action,
            });
            // True only means the elevated copy was started. The caller is expected to stop,
            // leaving the action to that copy.
            return true;
        }
        catch (Exception ex)
        {
            Log.Warn("elevation declined or failed: " + ex.Message);
            SingleInstance.TryTakeOver(TimeSpan.FromSeconds(3));
            if (_handOver is not null) SingleInstance.ListenForUpgrade(_handOver);
            return false;
        }
    }

    [STAThread]
    private static void Main(string[] args)
    {
        // Later flags overwrite earlier ones, so only the last recognised action counts. Unknown
        // arguments, "--elevated" among them, are ignored here.
        foreach (string a in args)
        {
            if (a == "--install") PendingAction = "install";
            if (a == "--uninstall") PendingAction = "uninstall";
            if (a == "--fixstreamorder") PendingAction = "fixstreamorder";
            if (a == "--undostreamorder") PendingAction = "undostreamorder";
        }

        ApplicationConfiguration.Initialize();

        Log.Info($"=== start: {AppInfo.Version} ({AppInfo.BuildStamp}), {Environment.OSVersion}, elevated={OverlayInstaller.IsElevated} ===");
        // This handler runs for exceptions on any thread, and the runtime may still end the
        // process afterwards. The dialog is the tester's only chance to reach the log or pick a
        // DCS folder.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            Log.Error("unhandled exception", (Exception)e.ExceptionObject);
            ShowFatal(e.ExceptionObject as Exception);
        };
        // Exceptions raised inside UI event handlers come here instead of ending the process, so a
        // single failed action only shows a message and the tray icon keeps running.
        Application.ThreadException += (_, e) =>
        {
            Log.Error("UI thread exception", e.Exception);
            MessageBox.Show("Something went wrong:\n\n" + e.Exception.Message +
                            $"\n\nDetails were written to:\n{Log.LogFile}",
                AppInfo.AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
        };

        // Before any of our own UI exists: take over from, or make way for, any other
        // running copy of this app.
        if (!TakeOverFromOlderInstance()) return;

        TrayApp app;
        try
        {
            // TrayApp is built before the upgrade listener is registered, because the listener
            // needs its PostExitForUpgrade. A constructor failure leaves nothing to hand over, so
            // this copy shows the startup-failure dialog and exits.
            app = new TrayApp();
        }
        catch (Exception ex)
        {
            Log.Error("startup failed", ex);
            ShowFatal(ex);
            return;
        }

        // A later copy of this app may be opened while we run. We hold the instance
        // name; it cannot finish taking over until we let go. So let go when it asks:
        // finish any work in flight, put back what has to be put back while we are
        // still the instance that owns it, then exit.
        SingleInstance.ListenForUpgrade(_handOver = app.PostExitForUpgrade);

        // This call blocks until the tray app exits, for example after an upgrade hand-over.
        Application.Run(app);
    }

    /// <summary>
    /// Take over the single-instance name from any older copy of this app that is
    /// still running.
    /// </summary>
    /// <returns>
    /// True when this copy should carry on starting up. False when a newer copy is
    /// already running, or when the user chose to keep an older copy that did not
    /// close by itself.
    /// </returns>
    private static bool TakeOverFromOlderInstance()
    {
        // The loop only ends when a copy has taken the name or someone has decided to give way.
        // Each Retry waits up to another 3 seconds for the old copy to let go.
        for (; ; )
        {
            TakeOverOutcome outcome = SingleInstance.TryTakeOver(TimeSpan.FromSeconds(3));

            if (outcome == TakeOverOutcome.FirstInstance || outcome == TakeOverOutcome.TookOver) return true;

            if (outcome == TakeOverOutcome.NewerAlreadyRunning)
            {
                // A later copy owns the name. Make way for it, and do not start a
                // tray icon.
                Log.Info("takeover: a newer copy is already running; this one exits quietly and leaves it alone");
                return false;
            }

            // Any outcome not handled above is treated as an older copy that would not yield, and
            // the user decides.
            if (MessageBox.Show(
                    "An older copy of the HMD app is still running and did not close by itself.\n\n" +
                    "Right-click its tray icon by the clock (it may be hidden under the ^ arrow), choose Exit, then press Retry.\n\n" +
                    "Retry   -  look again\n" +
                    "Cancel  -  keep the old copy and close this one",
                    AppInfo.AppName,
                    MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning) != DialogResult.Retry)
            {
                Log.Info("takeover: cancelled by the user; the old instance stays in charge");
                return false;
            }
        }
    }

    private static void ShowFatal(Exception? ex)
    {
        // With no exception object the message is a fixed text, so the dialog can always show
        // something.
        string msg = ex is null ? "Unknown error" : ex.GetType().Name + ": " + ex.Message;
        // Gives the tester a way out of a wrong guess, and names the build they are
        // running so a log they send back can be matched to it.
        DialogResult choice = MessageBox.Show(
            "The HMD installer could not start.\n\n" + msg +
            $"\n\nVersion {AppInfo.Version} ({AppInfo.BuildStamp})\n\n" +
            "Yes  -  open the folder containing the log to send back\n" +
            "No   -  choose your DCS World folder and try again\n" +
            "Cancel  -  just close",
            AppInfo.AppName, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Error);

        // Anything here can fail, such as Explorer not starting or the config not saving. Throwing
        // from a fatal handler would only hide the first error, so failures are logged.
        try
        {
            if (choice == DialogResult.Yes)
            {
                Directory.CreateDirectory(Log.LogDir);
                // The quotes keep a log path that contains spaces as a single argument to
                // Explorer.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + Log.LogDir + "\""));
            }
            else if (choice == DialogResult.No)
            {
                using var dlg = new FolderBrowserDialog
                {
                    Description = "Select your DCS World folder (the one containing Mods and bin).",
                };
                if (dlg.ShowDialog() != DialogResult.OK) return;
                // If the chosen folder cannot be normalised, the raw selection is still saved, so
                // the tester's choice is kept.
                string norm = DcsPaths.NormaliseInstallDir(dlg.SelectedPath) ?? dlg.SelectedPath;

                AppConfig cfg = AppConfig.Load();
                // The saved override only takes effect on the next start, which is why the message
                // asks the tester to start the app again.
                cfg.InstallDirOverride = norm;
                cfg.Save();

                Log.Info("DCS folder set to " + norm + " from the startup-failure dialog");
                MessageBox.Show("DCS folder set to:\n\n    " + norm + "\n\nStart the HMD app again.",
                    AppInfo.AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        catch (Exception dlgEx)
        {
            Log.Warn("startup-failure dialog could not complete: " + dlgEx.Message);
        }
    }
}

/*
 * The tray's application context. The constructor loads the licence and config, resolves the game
 * folders into an OverlayInstaller, builds the menu, and waits for the first Application.Idle
 * before running Startup. Startup then re-applies settings and verifies an existing install, asks
 * about version drift, the OpenXrToolkit interceptor and the stream-capture layer order, checks
 * revocation, and last runs any Program.PendingAction. Actions that need admin rights go through
 * HandedToElevated: it relaunches elevated with an action name and exits this copy, and the
 * elevated copy's Startup switch picks that name up. _paths and _installer are replaced together
 * by Discover, so handlers read the current pair when they run.
 */
using Microsoft.Win32;
using QUADETIX.Core;

namespace QUADETIX.Tray;

/// <summary>
/// The tray icon and its menu: every job of the app is reached from here. The start-up checks run
/// once the message loop is up, so their questions come from a live tray.
/// </summary>
internal sealed class TrayApp : ApplicationContext
{
    /// <summary>
    /// One instance for the tray's lifetime; every handler changes this object and saves it, so
    /// ticks and "declined" flags persist between runs.
    /// </summary>
    private readonly AppConfig _config = AppConfig.Load();
    private readonly NotifyIcon _icon;
    // Owns a window handle on the UI thread, so other threads can post work onto it.
    private readonly Control _ui = new();
    /// <summary>
    /// Discover, called from the constructor, assigns both before anything reads them.
    /// </summary>
    private DcsPaths _paths = null!;
    private OverlayInstaller _installer = null!;

    public TrayApp()
    {
        Licence.Load();
        Discover();
        // Reading Handle creates the control's window now, on the constructing UI thread;
        // BeginInvoke in PostExitForUpgrade throws while no handle exists.
        _ = _ui.Handle;

        var menu = new ContextMenuStrip();
        // Each toggle is a label plus a getter and setter over one AppConfig flag; the getter sets
        // the first tick, and a click stores the tick, saves, and re-applies through whichever
        // _installer is current at that moment.
        foreach (var (text, get, set) in new (string, Func<bool>, Action<bool>)[]
        {
            ("Helmet Display", () => _config.HmdEnabled, v => _config.HmdEnabled = v),
            ("VR Helmet Display", () => _config.VrHelmetDisplay, v => _config.VrHelmetDisplay = v),
            ("Flat Screen Too (in VR)", () => _config.FlatDisplayInVr, v => _config.FlatDisplayInVr = v),
            ("HSD Binds Helmet", () => _config.TidBindsHmd, v => _config.TidBindsHmd = v),
            ("Troubleshooting Mode", () => _config.Diagnostics, v => _config.Diagnostics = v),
        })
        {
            var item = new ToolStripMenuItem(text) { Checked = get(), CheckOnClick = true };
            // With CheckOnClick, WinForms flips Checked before raising Click, so item.Checked
            // already holds the new value here.
            item.Click += (_, _) => { set(item.Checked); _config.Save(); _installer.ApplySettings(); };
            menu.Items.Add(item);
        }

        // A single & marks a menu mnemonic, so && is needed to show one ampersand.
        var setup = new ToolStripMenuItem("Setup && Repair");
        setup.DropDownItems.Add("Install", null, (_, _) => Install());
        setup.DropDownItems.Add("Uninstall", null, (_, _) => Uninstall());
        setup.DropDownItems.Add("Check Installation", null, (_, _) => CheckInstallation());
        setup.DropDownItems.Add("Fix Existing Files...", null, (_, _) => FixExistingFiles());
        setup.DropDownItems.Add(new ToolStripSeparator());
        setup.DropDownItems.Add("Stream Capture (OBS)...", null, (_, _) => StreamCapture());
        setup.DropDownItems.Add("Undo Stream Capture Order", null, (_, _) => UndoStreamOrder());
        setup.DropDownItems.Add(new ToolStripSeparator());
        setup.DropDownItems.Add("Set DCS Folder...", null, (_, _) => SetFolder(savedGames: false));
        setup.DropDownItems.Add("Set Saved Games Folder...", null, (_, _) => SetFolder(savedGames: true));
        var autostart = new ToolStripMenuItem("Start with Windows") { Checked = _config.StartWithWindows, CheckOnClick = true };
        // As with the toggles, Checked is already flipped when Click runs.
        autostart.Click += (_, _) => StartWithWindows(autostart.Checked);
        setup.DropDownItems.Add(autostart);
        setup.DropDownItems.Add(new ToolStripSeparator());
        setup.DropDownItems.Add("Save Diagnostics Bundle", null, (_, _) =>
            Show("Diagnostics bundle saved:\n\n" + Diagnostics.Build(_paths)));
        setup.DropDownItems.Add("Enter Licence Key...", null, (_, _) => EnterLicence());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(setup);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) => ExitTray());

        // Visible from construction; ExitTray hides it before ending the loop.
        _icon = new NotifyIcon { Icon = SystemIcons.Application, Text = AppInfo.AppName, ContextMenuStrip = menu, Visible = true };
        // Deferred so the start-up questions are shown while the message loop is running.
        Application.Idle += OnFirstIdle;
    }

    /// <summary>Called on a pool thread by the upgrade listener: exits as the Exit item does, on the UI thread.</summary>
    public void PostExitForUpgrade() => _ui.BeginInvoke(new Action(ExitTray));

    private void ExitTray()
    {
        // Hidden first so no stale icon is left in the notification area once the process ends.
        _icon.Visible = false;
        SingleInstance.Release();
        ExitThread();
    }

    /// <summary>
    /// Run again by SetFolder after an override changes, so later actions work on the new folders.
    /// </summary>
    private void Discover()
    {
        _paths = DcsPaths.Discover(_config.InstallDirOverride, _config.SavedGamesOverride);
        _installer = new OverlayInstaller(_paths, _config);
    }

    private void OnFirstIdle(object? sender, EventArgs e)
    {
        // Idle fires whenever the message queue empties; removing the handler first makes Startup
        // run once.
        Application.Idle -= OnFirstIdle;
        Startup();
    }

    /// <summary>
    /// async void because it is started from an event handler; only the revocation check awaits,
    /// and the WinForms context resumes the rest on the UI thread.
    /// </summary>
    private async void Startup()
    {
        if (_config.Installed)
        {
            _installer.ApplySettings();
            // A failed Verify only raises a 10-second warning balloon; nothing is repaired here.
            var verify = _installer.Verify();
            if (!verify.Ok) _icon.ShowBalloonTip(10000, AppInfo.AppName, verify.Message, ToolTipIcon.Warning);
        }

        // AssessDrift takes the ledger's deployed version (null when BackupSet.Load finds none),
        // whether a survey sees any of our files, the app version and the last version already
        // prompted for. For example "2.0.0", true, "2.1.0", null gives VersionDrift; null, true
        // gives NoLedger; a last prompt of "2.1.0" suppresses the question.
        var drift = OverlayInstaller.AssessDrift(BackupSet.Load()?.Version,
            new OverlayRepair(_paths, _config).Survey().AnythingOfOurs, AppInfo.Version, _config.LastDriftPromptVersion);
        if (drift.ShouldPrompt)
        {
            // Recorded before asking, so a No still silences this prompt until the app version
            // changes.
            _config.LastDriftPromptVersion = AppInfo.Version;
            _config.Save();
            if (drift.Kind == DriftKind.VersionDrift)
            {
                if (Ask($"The helmet display files in DCS are version {drift.DeployedVersion}; this app is {AppInfo.Version}.\n\nInstall this version now?"))
                    Install();
            }
            else if (Ask("HMD files are in your DCS folders, but this installer has no record of them.\n\nOpen \"Fix Existing Files...\" to sort them out?"))
                FixExistingFiles();
        }

        // Asked only while the toolkit is installed and enabled, its interceptor setting is unset,
        // and the user has not declined before.
        if (OpenXrToolkit.IsInstalledAndEnabled() && OpenXrToolkit.InterceptorSetting() is null && !_config.ToolkitPromptDeclined)
        {
            if (Ask("OpenXR Toolkit is installed, and its interceptor is known to crash DCS at mission load.\n\n" +
                    "Apply its own compatibility setting for DCS World? Sharpening, upscaling and its menu keep working."))
            {
                Show(OpenXrToolkit.ProtectDcs(out var weCreatedIt));
                // Remembers whether the setting was created here, so Uninstall removes it only in
                // that case.
                _config.ToolkitProtectionByUs = weCreatedIt;
            }
            else _config.ToolkitPromptDeclined = true;
            _config.Save();
        }

        // The property pattern both requires an actionable plan and binds it; offered only after
        // an install and until declined once.
        if (_config.Installed && !_config.StreamOrderPromptDeclined && XrLayerOrder.Assess() is { Actionable: true } plan)
        {
            if (AskStreamFix(plan)) ApplyStreamOrder(plan);
            else
            {
                _config.StreamOrderPromptDeclined = true;
                _config.Save();
            }
        }

        // Only a result equal to true revokes; the flag is saved and ApplySettings re-run with it.
        if (Licence.Current is { } licence && await Revocation.CheckAsync(licence.Id) == true)
        {
            _config.LicenceRevoked = true;
            _config.Save();
            _installer.ApplySettings();
        }

        // These names match the actions HandedToElevated passes to Program.RelaunchElevatedFor;
        // they run after all start-up checks.
        switch (Program.PendingAction)
        {
            case "install": Install(); break;
            case "uninstall": Uninstall(); break;
            // Only the action name crosses the relaunch, so the plan is assessed again in this
            // process.
            case "fixstreamorder": ApplyStreamOrder(XrLayerOrder.Assess()); break;
            case "undostreamorder": UndoStreamOrder(); break;
        }
    }

    /// <summary>True when an elevated copy was started for the action and this copy is exiting.</summary>
    private bool HandedToElevated(bool needsElevation, string action)
    {
        // False, so the caller carries on here, when no elevation is needed, this copy is already
        // elevated, or the relaunch did not start; only a started relaunch makes this copy exit.
        if (!needsElevation || OverlayInstaller.IsElevated || !Program.RelaunchElevatedFor(action)) return false;
        ExitTray();
        return true;
    }

    private void Install()
    {
        if (HandedToElevated(_installer.NeedsElevation(), "install")) return;
        // The app installs itself only after the game-side install reports success.
        if (ProgressWindow.RunWithProgress("Install", p => _installer.Install(p)).Ok)
            AppInstall.InstallSelf();
    }

    private void Uninstall()
    {
        if (HandedToElevated(_installer.NeedsElevation(), "uninstall")) return;
        // A failed uninstall stops here, keeping the toolkit setting and the app itself in place.
        if (!ProgressWindow.RunWithProgress("Uninstall", p => _installer.Uninstall(p)).Ok) return;
        // Undone only if Startup created the setting; a value set by the user stays.
        if (_config.ToolkitProtectionByUs)
        {
            OpenXrToolkit.UnprotectDcs();
            _config.ToolkitProtectionByUs = false;
            _config.Save();
        }
        AppInstall.RemoveSelf();
    }

    private void CheckInstallation()
    {
        var verify = _installer.Verify();
        Show(string.Join("\n\n", verify.Message, OverlayInstaller.VrStatus(), XrLayerOrder.Describe(),
            OpenXrToolkit.Describe(), Licence.Describe()), verify.Ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }

    private void FixExistingFiles()
    {
        var repair = new OverlayRepair(_paths, _config);
        // The survey is taken once and shown; Chosen stays null when the window closes without a
        // choice.
        using var window = new RepairWindow(repair.Survey());
        window.ShowDialog();
        if (window.Chosen is { } action)
            ProgressWindow.RunWithProgress("Fix Existing Files", p => repair.Apply(action, p));
    }

    private static bool AskStreamFix(XrLayerOrder.Plan plan) =>
        Ask(XrLayerOrder.Describe() + $"\n\nMove {plan.CaptureLabel} to the end of the chain now? Undo Stream Capture Order puts it back.");

    private void StreamCapture()
    {
        var plan = XrLayerOrder.Assess();
        // A plan with nothing to do only shows the current verdict.
        if (!plan.Actionable) Show(XrLayerOrder.Describe());
        else if (AskStreamFix(plan)) ApplyStreamOrder(plan);
    }

    private void ApplyStreamOrder(XrLayerOrder.Plan plan)
    {
        // Whether admin rights are needed comes from the plan itself.
        if (HandedToElevated(plan.NeedsElevation, "fixstreamorder")) return;
        Report(XrLayerOrder.Apply(plan));
    }

    private void UndoStreamOrder()
    {
        // Restore declares its own elevation need, as a plan is not available here.
        if (HandedToElevated(XrLayerOrder.RestoreNeedsElevation, "undostreamorder")) return;
        Report(XrLayerOrder.Restore());
    }

    private void SetFolder(bool savedGames)
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = savedGames
                ? "Select your DCS folder inside Saved Games (the one containing Config and Logs)."
                : "Select your DCS World folder (the one containing Mods and bin).",
        };
        // Cancelling leaves the config and paths untouched.
        if (dialog.ShowDialog() != DialogResult.OK) return;
        // Selections are normalised up to the expected folder; the saved-games one is given the
        // current install folder as well.
        if (savedGames) _config.SavedGamesOverride = DcsPaths.NormaliseSavedGamesDir(dialog.SelectedPath, _paths.InstallDir);
        else _config.InstallDirOverride = DcsPaths.NormaliseInstallDir(dialog.SelectedPath);
        _config.Save();
        // Rebuilds paths and installer so the message below shows what was actually resolved.
        Discover();
        Show($"DCS World: {_paths.InstallDir}\nSaved Games: {_paths.SavedGamesDir}");
    }

    private void StartWithWindows(bool on)
    {
        using (var run = Registry.CurrentUser.CreateSubKey(AppInstall.RunKey))
        {
            // The HKCU Run value starts the installed exe at this user's logon; quotes keep a path
            // with spaces as one argument.
            if (on) run.SetValue(AppInstall.RunValueName, "\"" + AppInstall.InstalledExe + "\"");
            else run.DeleteValue(AppInstall.RunValueName, throwOnMissingValue: false);
        }
        _config.StartWithWindows = on;
        _config.Save();
    }

    private void EnterLicence()
    {
        using var window = new LicenceWindow();
        window.ShowDialog();
        // Settings are re-applied only when a key was accepted.
        if (window.Accepted) _installer.ApplySettings();
    }

    private static void Report(InstallResult result) =>
        Show(result.Message, result.Ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);

    private static void Show(string text, MessageBoxIcon icon = MessageBoxIcon.Information) =>
        MessageBox.Show(text, AppInfo.AppName, MessageBoxButtons.OK, icon);

    /// <summary>
    /// True only for Yes; closing the box counts as No.
    /// </summary>
    private static bool Ask(string text) =>
        MessageBox.Show(text, AppInfo.AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
}

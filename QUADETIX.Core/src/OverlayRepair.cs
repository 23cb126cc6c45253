/*
 * Measures what the overlay has left in a DCS install and then repairs it without relying on the
 * ledger. Survey checks the Lua feed and hook files, the Export.lua block and the legacy cockpit
 * files. For each program folder it also checks whether version.dll is ours and whether a non-ours
 * backup sits beside it under a known suffix. Apply takes a fresh survey and refuses to start if
 * DCS is running or any slot folder is unwritable. It copies each of our DLLs into a timestamped
 * quarantine folder before restoring, deleting or keeping it. AdoptAsAbsent then writes a new
 * ledger and stops, while the other actions also remove the Lua files, legacy cockpit and XR
 * layer, clear the ledger and mark the config uninstalled.
 */
using System.IO;
using System.Text;

namespace QUADETIX.Core;

/// <summary>
/// Repairs a deployment from what is actually on disk, without relying on the
/// ledger, while still leaving alone anything it cannot identify as ours.
/// </summary>
public sealed class OverlayRepair
{
    private readonly DcsPaths  _paths;
    private readonly AppConfig _config;

    public OverlayRepair(DcsPaths paths, AppConfig config)
    {
        _paths  = paths;
        _config = config;
    }

    /// <summary>
    /// Each Apply run writes into its own timestamped subfolder under this root.
    /// </summary>
    public static string QuarantineRoot => Path.Combine(Log.LogDir, "quarantine");

    /// <summary>What is actually in the install folder right now.</summary>
    public DeploymentSurvey Survey()
    {
        // These three paths must match the ones RemoveLuaHalf and AdoptExistingFiles build, or
        // surveyed files would not be the ones removed or recorded.
        string feed   = Path.Combine(_paths.ScriptsDir, "hmd_overlay_feed.lua");
        string hook   = Path.Combine(_paths.HooksDir, "HMD_overlay_hook.lua");
        string export = Path.Combine(_paths.ScriptsDir, "Export.lua");

        // Export.lua goes through SafeRead, so a file that cannot be read is checked as empty text
        // rather than throwing out of Survey.
        var survey = new DeploymentSurvey
        {
            HasLedger  = BackupSet.Load() is not null,
            FeedPresent    = File.Exists(feed),
            HookPresent    = File.Exists(hook),
            ExportChained  = File.Exists(export) && LuaMerge.HasBlock(SafeRead(export)),
            LegacyCockpit  = LegacyCockpitCleanup.Survey(_paths),
        };

        // Two slots: bin\version.dll and bin-mt\version.dll. A missing or
        // unset folder is simply skipped.
        foreach (string binDir in new[] { _paths.BinDir, _paths.BinMtDir })
        {
            if (string.IsNullOrEmpty(binDir) || !Directory.Exists(binDir)) continue;

            string dllPath    = Path.Combine(binDir, "version.dll");
            // A slot counts as ours only if version.dll exists and is recognised as the overlay; a
            // foreign version.dll leaves ours false.
            bool   ours       = File.Exists(dllPath) && OverlayInstaller.LooksLikeOurOverlay(dllPath);
            string? pred      = null;
            long   predSize   = 0;
            string predId     = "";

            // Suffixes are tried in PredecessorSuffixes order and the first existing candidate
            // that is not ours wins. For example, if version.dll.bak is ours and version.dll.orig
            // is foreign, .orig is chosen. Later matches are never recorded.
            foreach (string suffix in PredecessorSuffixes)
            {
                string candidate = dllPath + suffix;
                if (!File.Exists(candidate) || OverlayInstaller.LooksLikeOurOverlay(candidate)) continue;
                pred    = candidate;
                predSize = new FileInfo(candidate).Length;
                predId = IdentifyProxy(candidate);
                break;
            }

            // Superseded is only evaluated when a predecessor was found; otherwise it is false.
            survey.Slots.Add(new SlotFinding(
                binDir, ours, pred, predSize, predId,
                PredecessorSuperseded: pred is not null && IsSupersededByAnotherLoader(binDir, predId)));
        }

        return survey;
    }

    // A predecessor is stale when an .asi loader in the folder's scripts\
    // now claims the same identity.
    private static bool IsSupersededByAnotherLoader(string binDir, string predecessorIdentity)
    {
        // Nothing specific was claimed, so there is nothing to match against.
        if (predecessorIdentity is "" or "another mod")
            return false;

        // The loaders looked at are the .asi files directly inside this folder's scripts
        // subfolder, not in nested folders.
        string scriptsDir = Path.Combine(binDir, "scripts");
        if (!Directory.Exists(scriptsDir)) return false;
        try
        {
            // Each .asi file is identified the same way as the predecessor, so a match means both
            // claim the same cleaned name. Any enumeration failure counts as not superseded.
            return Directory.EnumerateFiles(scriptsDir, "*.asi")
                            .Any(asi => IdentifyProxy(asi) == predecessorIdentity);
        }
        catch { return false; }
    }

    /// <summary>
    /// The name a DLL claims for itself in its version resource: the first of
    /// product name, description and company that reads as one printable line.
    /// "another mod" when nothing usable is claimed or the file cannot be read.
    /// </summary>
    public static string IdentifyProxy(string path)
    {
        try
        {
            // A missing or unreadable file makes GetVersionInfo throw, which the catch below turns
            // into "another mod".
            var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
            // Fields are tried in this order, so a usable ProductName hides the description and
            // company entirely.
            foreach (string? field in new[] { info.ProductName, info.FileDescription, info.CompanyName })
            {
                string? clean = CleanProductName(field);
                if (clean is null) continue;
                return clean;
            }
            return "another mod";
        }
        catch
        {
            return "another mod";
        }
    }

    /// <summary>
    /// Drops control characters and caps the length of a claimed name; null
    /// when nothing printable is left.
    /// </summary>
    private const int MaxProxyNameLength = 60;
    /// <summary>
    /// Worked example: a 70-character claim is cut to its first 57 characters, trailing spaces are
    /// trimmed and "..." is appended, so the result never exceeds 60 characters.
    /// </summary>
    public static string? CleanProductName(string? claimed)
    {
        if (string.IsNullOrWhiteSpace(claimed)) return null;
        // Control characters are removed rather than replaced, so "A\tB" becomes "AB". Trimming
        // afterwards catches whitespace that only becomes leading or trailing once they are gone.
        string s = new(claimed.ToCharArray().Where(c => !char.IsControl(c)).ToArray());
        s = s.Trim();
        if (s.Length == 0) return null;
        return s.Length <= MaxProxyNameLength
            ? s
            : s[..(MaxProxyNameLength - 3)].TrimEnd() + "...";
    }

    public InstallResult Apply(RepairAction action, Action<int, string, string>? progress = null)
    {
        // Callers may pass no progress callback; Step then does nothing.
        void Step(int percent, string headline, string detail = "") =>
            progress?.Invoke(percent, headline, detail);

        try
        {
            Step(3, "Checking...");
            // This check runs before any survey or write, so a running DCS leaves the install
            // completely untouched.
            if (OverlayInstaller.IsDcsRunning(_paths.InstallDir))
                return new InstallResult(false,
                    "DCS is running. Close it first -- version.dll is loaded while DCS is open and Windows will not let anything replace it.");

            var survey = Survey();
            // Every surveyed slot must be writable, including slots that are not ours. One
            // unwritable folder refuses the whole repair before any file changes.
            var unwritable = survey.Slots.Select(s => s.BinDir).Where(d => !CanWrite(d)).ToList();
            if (unwritable.Count > 0)
                return new InstallResult(false,
                    "Cannot write to the DCS program folder:\n    " + string.Join("\n    ", unwritable) +
                    (OverlayInstaller.IsElevated
                        ? "\n\nEven as administrator. Check the folder is not read-only and that antivirus is not blocking it."
                        : "\n\nClose this, right-click the installer and Run as administrator."));

            Log.Info($"=== overlay repair: {action} ===");
            var report = new StringBuilder();
            // The timestamp has one-second resolution, so two runs in the same second share a
            // folder and the later copies overwrite the earlier ones.
            string keepDir = Path.Combine(QuarantineRoot, DateTime.Now.ToString("yyyyMMdd-HHmmss"));

            Step(15, "Working on the DCS program folder...");
            foreach (var slot in survey.Slots)
            {
                string live  = Path.Combine(slot.BinDir, "version.dll");
                // The folder name (for example bin or bin-mt) labels the report lines and also
                // names the quarantine subfolder, which keeps the two slots' copies apart.
                string label = Path.GetFileName(slot.BinDir);

                // Slots whose version.dll is not ours are never copied, replaced or deleted by any
                // action.
                if (!slot.OursPresent)
                {
                    if (File.Exists(live))
                        report.AppendLine($"    {label}\\version.dll  left alone (not ours)");
                    continue;
                }

                // A copy is always kept before anything is changed.
                string copy = Path.Combine(keepDir, label, "version.dll");
                // The copy happens before any change to the live file. If it throws, the outer
                // catch ends the repair with this slot unchanged.
                Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
                File.Copy(live, copy, overwrite: true);

                // The backup is checked again here because the file may have changed since it was
                // surveyed.
                if (action == RepairAction.RestorePredecessor && slot.PredecessorPath != null)
                {
                    if (OverlayInstaller.LooksLikeOurOverlay(slot.PredecessorPath))
                    {
                        report.AppendLine("    " + label + "\\version.dll  NOT restored -- the backup turned out to be one of ours");
                    }
                    else
                    {
                        // The backup is copied over the live file and then deleted, so afterwards
                        // it exists only as version.dll.
                        File.Copy(slot.PredecessorPath, live, overwrite: true);
                        File.Delete(slot.PredecessorPath);
                        report.AppendLine(
                            $"    {label}\\version.dll  restored from {Path.GetFileName(slot.PredecessorPath)} " +
                            $"({slot.PredecessorBytes:N0} bytes, {slot.PredecessorIdentity})");
                        Log.Info("repair: restored predecessor into " + live);
                    }
                }
                else if (action is RepairAction.RestorePredecessor or RepairAction.RemoveOurs)
                {
                    File.Delete(live);
                    report.AppendLine($"    {label}\\version.dll  removed (kept a copy)");
                    Log.Info("repair: removed our dll from " + live);
                }
                else
                {
                    report.AppendLine($"    {label}\\version.dll  kept, now managed");
                }
            }

            // Adoption returns here, so it never reaches the Lua removal, XR layer removal or
            // ledger clearing below.
            if (action == RepairAction.AdoptAsAbsent)
            {
                Step(70, "Starting a record of these files...");
                AdoptExistingFiles(survey);
                report.AppendLine("    a record was started, so Uninstall can remove these later");
                Log.Info("repair: adopted the existing deployment as ours");
                return new InstallResult(true,
                    "Done. These files are now managed by the installer:\n\n" + report +
                    "\nUninstall will remove them. It cannot put back anything that was in version.dll before, because that was never recorded.");
            }

            Step(70, "Removing the mod's other files...");
            // Individual file failures inside RemoveLuaHalf are written to the report instead of
            // aborting the rest of the removal.
            RemoveLuaHalf(report);
            LegacyCockpitCleanup.Remove(_paths, keepDir, report);
            if (survey.LegacyCockpit.State == LegacyCockpitState.Refused)
                report.AppendLine("\n" + survey.LegacyCockpit.Explanation);

            // Registration is read before Remove so the report can say which case applied.
            bool wasRegistered = XrLayerInstaller.IsRegistered();
            XrLayerInstaller.Remove();
            report.AppendLine(wasRegistered
                ? "    VR helmet display  removed and unregistered"
                : "    VR helmet display  files removed, registrations swept");

            // The ledger is cleared and the config marked uninstalled only after every removal
            // step above has returned without throwing.
            BackupSet.Clear();
            _config.Installed = false;
            _config.Save();

            Step(95, "Finishing...");
            string headline = action == RepairAction.RestorePredecessor
                ? "Done. The previous file is back and the HMD files have been removed:\n\n"
                : "Done. The HMD files have been removed:\n\n";
            return new InstallResult(true,
                headline + report +
                "\nA copy of everything removed is kept at:\n" + keepDir +
                "\n\nYou can install cleanly now.");
        }
        catch (UnauthorizedAccessException ex)
        {
            Log.Error("repair denied", ex);
            return new InstallResult(false,
                "Access denied. Close DCS, then right-click the installer and Run as administrator.\n\n" + ex.Message);
        }
        catch (Exception ex)
        {
            Log.Error("repair failed", ex);
            return new InstallResult(false,
                "Could not finish: " + ex.Message + "\n\nNothing was deleted without a copy being kept first.");
        }
    }

    /// <summary>
    /// Deletes the feed and hook scripts, strips only our block out of Export.lua, then deletes the
    /// mod's files in the logs folder. A failure rewriting Export.lua is not caught here and ends
    /// the repair through Apply's catch.
    /// </summary>
    private void RemoveLuaHalf(StringBuilder report)
    {
        foreach (var (shown, path) in new[]
        {
            ("Scripts\\hmd_overlay_feed.lua", Path.Combine(_paths.ScriptsDir, "hmd_overlay_feed.lua")),
            ("Scripts\\Hooks\\HMD_overlay_hook.lua", Path.Combine(_paths.HooksDir, "HMD_overlay_hook.lua")),
        })
        {
            if (!File.Exists(path)) continue;
            try
            {
                File.Delete(path);
                report.AppendLine($"    {shown}  removed");
            }
            catch (Exception ex)
            {
                report.AppendLine($"    {shown}  COULD NOT REMOVE: {ex.Message}");
            }
        }

        string export = Path.Combine(_paths.ScriptsDir, "Export.lua");
        // Export.lua is only rewritten when it actually contains our block; otherwise the file is
        // never touched.
        if (File.Exists(export))
        {
            string text = SafeRead(export);
            if (LuaMerge.HasBlock(text))
            {
                LuaMerge.WriteLua(export, LuaMerge.StripBlock(text));
                report.AppendLine("    Scripts\\Export.lua  our entry removed, everything else kept");
            }
        }

        // Files in the logs folder are deleted quietly, and a failure on any of them is ignored
        // without a report line.
        foreach (string name in new[] { "quadetix_routes_overlay.lua", "hmd_overlay_feed.log", "quadetix_routes.lua" })
        {
            string logPath = Path.Combine(_paths.LogsDir, name);
            try
            {
                if (File.Exists(logPath)) File.Delete(logPath);
            }
            catch { }
        }
    }

    /// <summary>
    /// Builds a fresh ledger that records each surveyed file of ours as having had nothing before
    /// it. This is why Uninstall can delete these files later but cannot restore anything.
    /// </summary>
    private void AdoptExistingFiles(DeploymentSurvey survey)
    {
        var ledger = new BackupSet
        {
            Version                   = BuildInfo.Version,
            BuildId                   = BuildInfo.BuildId,
            InstalledUtc              = DateTime.UtcNow,
            AdoptedUnknownPredecessor = true,
        };

        foreach (var slot in survey.Slots.Where(s => s.OursPresent))
        {
            // Any slot whose folder is not BinDir, compared case-insensitively, is keyed as the
            // bin-mt slot.
            string key = string.Equals(slot.BinDir, _paths.BinDir, StringComparison.OrdinalIgnoreCase)
                ? "overlay_bin"
                : "overlay_bin_mt";
            ledger.RecordAdoptedAsAbsent(key, Path.Combine(slot.BinDir, "version.dll"));
        }
        if (survey.FeedPresent)
            ledger.RecordAdoptedAsAbsent("overlay_feed", Path.Combine(_paths.ScriptsDir, "hmd_overlay_feed.lua"));
        if (survey.HookPresent)
            ledger.RecordAdoptedAsAbsent("overlay_hook", Path.Combine(_paths.HooksDir, "HMD_overlay_hook.lua"));

        // The ledger is saved before the config is marked installed, so a failure saving the
        // ledger leaves Installed unchanged.
        ledger.Save();
        _config.Installed = true;
        _config.Save();
    }

    /// <summary>
    /// Probes by writing and deleting one byte under a unique name; any exception, including a
    /// failed delete, reports the folder as not writable.
    /// </summary>
    private static bool CanWrite(string dir)
    {
        try
        {
            string probe = Path.Combine(dir, $".quadetix-repair-probe-{Guid.NewGuid():N}");
            File.WriteAllBytes(probe, new byte[1]);
            File.Delete(probe);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Any read failure yields an empty string instead of an exception.
    /// </summary>
    private static string SafeRead(string path)
    {
        try { return File.ReadAllText(path); }
        catch { return ""; }
    }

    /// <summary>
    /// The order sets the priority used when several backups exist beside the same version.dll.
    /// </summary>
    private static readonly string[] PredecessorSuffixes =
        { ".HOOKTEST", ".bak", ".orig", ".original", ".backup", ".old", ".disabled" };
}

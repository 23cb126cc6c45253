using System.Diagnostics;
using System.IO.Compression;
using System.Text;

namespace QUADETIX.Core;

/// <summary>
/// Installs the F-14 HMD overlay into the launcher's own DCS installation.
///
/// Three parts:
///   1. A small version.dll proxy in bin + bin-mt (14.5+ loads those).
///   2. The route/data feed script and its mission-load hook, chained from the
///      user's existing Export.lua.
///   3. The OpenXR layer for the VR helmet display.
///
/// Every DCS file touched is backed up the first time, listed in the ledger,
/// and restored on uninstall.
/// </summary>
public sealed class OverlayInstaller
{
    readonly DcsPaths _paths;
    readonly AppConfig _config;

    public OverlayInstaller(DcsPaths paths, AppConfig config)
    {
        _paths = paths;
        _config = config;
    }

    /// <summary>Set after an install that displaced somebody else's version.dll.</summary>
    public string? DisplacedModWarning { get; private set; }

    /// <summary>Whether this process runs as administrator.</summary>
    public static bool IsElevated
    {
        get
        {
            try
            {
                // WindowsIdentity is disposable. Any failure to query it is treated as not
                // elevated.
                using var id = System.Security.Principal.WindowsIdentity.GetCurrent();
                return new System.Security.Principal.WindowsPrincipal(id)
                    .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }
    }

    /// <summary>Actually creates and deletes a file rather than trusting ACL bits.</summary>
    private static bool CanWriteTo(string dir)
    {
        try
        {
            // Each probe gets a fresh GUID name, so a leftover probe file from an earlier run
            // cannot collide with this one.
            var probe = Path.Combine(dir, $".quadetix-write-probe-{Guid.NewGuid():N}");
            File.WriteAllBytes(probe, new byte[] { 0 });
            File.Delete(probe);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// When neither bin folder exists this returns false, and Install then reports the missing
    /// folders instead.
    /// </summary>
    public bool NeedsElevation() => TargetBinDirs().Any(d => !CanWriteTo(d));

    /// <summary>The bin folders the 14.5+ loader reads at startup: <c>bin</c> always, <c>bin-mt</c> on MT installs.</summary>
    private IEnumerable<string> TargetBinDirs()
    {
        if (Directory.Exists(_paths.BinDir)) yield return _paths.BinDir;
        if (Directory.Exists(_paths.BinMtDir)) yield return _paths.BinMtDir;
    }

    /// <summary>Runs on the calling thread (use Task.Run from the UI).</summary>
    public InstallResult Install(Action<int, string, string>? progress = null)
    {
        try
        {
            void Step(int percent, string headline, string detail = "") => progress?.Invoke(percent, headline, detail);

            Step(2, "Checking your DCS installation...");
            if (!_paths.IsValid(out var why))
                return new InstallResult(false, why);
            if (!Payload.IsPresent)
                return new InstallResult(false, "This build carries no mod payload.");
            // This check comes before any write, because the DLL loaded by a running DCS cannot be
            // replaced.
            if (IsDcsRunning(_paths.InstallDir))
                return new InstallResult(false,
                    "DCS is running. Close it before installing -- the overlay DLL is loaded "
                    + "at startup and cannot be replaced while it is open.");
            if (!TargetBinDirs().Any())
                return new InstallResult(false,
                    "Neither bin nor bin-mt found under " + _paths.InstallDir +
                    ". Is this a real DCS World install?");

            // Every unwritable folder is listed, not just the first one found.
            var readOnly = TargetBinDirs().Where(d => !CanWriteTo(d)).ToList();
            if (readOnly.Count > 0)
                return new InstallResult(false,
                    "Cannot write to the DCS program folder:\n    " + string.Join("\n    ", readOnly) +
                    (IsElevated
                        ? "\n\nEven as administrator. Check the folder is not read-only and that antivirus is not blocking it."
                        : "\n\nRight-click the installer and Run as administrator."));

            // A previous version that installed version.dll as a plain file, without a ledger.
            // Refuse and say exactly what to do rather than silently adopting it.
            var unmanaged = FindUnmanagedDeployment();
            if (unmanaged.Refusal is not null)
                return new InstallResult(false, unmanaged.Refusal);

            // Earlier builds left in-cockpit content behind. Survey it first: refuse with the
            // exact paths and the tool that deals with them, or carry on knowing what remains.
            var legacy = LegacyCockpitCleanup.Survey(_paths);
            // Removable legacy content blocks the install. Refused content only produces a
            // warning.
            if (legacy.State == LegacyCockpitState.Removable)
                return new InstallResult(false, legacy.Explanation +
                    "\n\nUse \"Fix Existing Files...\" in the tray menu to clear them, then install.");
            if (legacy.State == LegacyCockpitState.Refused)
                // Don't block the HUD install outright, but say exactly what will remain.
                Log.Warn("installing alongside legacy in-cockpit content we cannot remove: " +
                         string.Join("; ", legacy.Paths));

            Log.Info($"=== overlay install {Version.App} ({Version.Build}) ===");
            Log.Info("DCS: " + _paths.InstallDir);
            Log.Info("Saved Games: " + _paths.SavedGamesDir);

            // The existing ledger is reused, so entries captured by an earlier install, and their
            // first-time backups, stay in place.
            var ledger = BackupSet.Load() ?? new BackupSet();
            ledger.Version = BuildInfo.Version;
            ledger.BuildId = BuildInfo.BuildId;
            ledger.InstalledUtc = DateTime.UtcNow;
            if (unmanaged.AdoptOurOrphans)
            {
                ledger.AdoptedUnknownPredecessor = true;
                Log.Warn("adopting our own marker-verified files -- the install record was lost");
            }

            Step(15, "Unpacking the mod...");
            using var zip = Payload.Open();

            Step(30, "Installing the helmet display", "version.dll into the DCS bin folders");
            InstallOverlayDll(zip, ledger, unmanaged.AdoptOurOrphans);

            Step(60, "Installing the data feed", "Export script and mission-route hook");
            InstallExportHalf(zip, ledger);

            Step(72, "Installing the VR helmet display", "OpenXR layer, no admin needed");
            // Deploy BEFORE recording registration state, so the LayerPath write lands.
            if (XrLayerInstaller.Deploy(zip))
                XrLayerInstaller.SetRegistered(_config.VrHelmetDisplay);
            // The guide is deployed whether or not the layer itself deployed.
            XrLayerInstaller.DeployGuide(zip);

            Step(80, "Applying your settings...");
            _config.Installed = true;
            ApplySettings();

            Step(92, "Recording what was changed", "so uninstall can put every file back");
            // This comes after ApplySettings has rewritten the feed script, so the recorded hashes
            // match the settings-baked files and Verify does not report a false change.
            ledger.RecordAllInstalled();
            ledger.Save();

            // Prove the ledger is actually on disk before reporting the install as done.
            if (BackupSet.Load() is null)
            {
                Log.Error("ledger did not survive the write to " + BackupSet.LedgerPath);
                return new InstallResult(false,
                    "The mod files were installed, but the record of what was changed could not "
                    + "be saved to:\n    " + BackupSet.StoreDir + "\n\n"
                    + "Without it, Uninstall cannot put your original files back. Use "
                    + "\"Fix Existing Files...\" to remove what was just installed, then make "
                    + "sure that folder is writable -- antivirus and controlled folder access "
                    + "are the usual culprits -- and try again.");
            }

            // Config is saved only once the ledger has been read back from disk. If that check
            // fails, Installed = true stays in memory only.
            _config.Save();
            Telemetry.Record("overlay_install", new
            {
                dcs = Telemetry.DcsVersion(_paths),
                displaced_other_mod = DisplacedModWarning is not null,
                preserved_community_bindings = ledger.Entries.Count > 0,
            });
            Log.Info("=== overlay install complete ===");

            var msg = new StringBuilder("Installed. Start DCS and fly the F-14B(U) -- the helmet display appears when you look away from the HUD.");
            if (DisplacedModWarning is not null)
                msg.Append("\n\n").Append(DisplacedModWarning);
            return new InstallResult(true, msg.ToString());
        }
        catch (UnauthorizedAccessException ex)
        {
            Log.Error("overlay install denied", ex);
            return new InstallResult(false,
                "Access denied writing to the DCS folder. Run the installer as administrator, "
                + "and make sure DCS is closed.\n\n" + ex.Message);
        }
        catch (Exception ex)
        {
            Log.Error("overlay install failed", ex);
            Telemetry.Record("overlay_install_failed", new { error = ex.GetType().Name, detail = ex.Message });
            return new InstallResult(false, "Install failed: " + ex.Message +
                "\n\nUse Uninstall to roll back anything that was already written.");
        }
    }

    // ------------------------------------------------------------------ overlay DLL half

    private void InstallOverlayDll(ZipArchive zip, BackupSet ledger, bool adoptOurs = false)
    {
        var bytes = Payload.ReadBytes(zip, "overlay/version.dll");
        var displaced = new List<string>();

        // Each folder has its own ledger key, so bin and bin-mt each keep a separate backup and
        // are restored independently.
        foreach (var (relKey, dir) in new[]
        {
            ("overlay_bin", _paths.BinDir),
            ("overlay_bin_mt", _paths.BinMtDir) })
        {
            // A missing folder is skipped without creating it.
            if (!Directory.Exists(dir))
            {
                // Not every install has bin-mt; a missing folder is not an error.
                Log.Warn(dir + " not present; skipped");
                continue;
            }
            var target = Path.Combine(dir, "version.dll");

            // Adopting a previous build's deployment, with no ledger: that file IS ours and must not be
            // recorded as the original -- doing so would make Uninstall "restore" our own overlay for good.
            BackupEntry entry;
            if (adoptOurs && File.Exists(target))
            {
                entry = ledger.RecordAdoptedAsAbsent(relKey, target);
            }
            else
            {
                // Ask whether the file is ours before Capture and before the write below, because
                // after the write it always is ours. Only a foreign file that was already there
                // produces a displacement warning.
                var displacing = File.Exists(target) && !IsOurs(target);
                entry = ledger.Capture(relKey, target, merged: false, owned: false, binary: true);
                if (displacing)
                    displaced.Add($"{Path.GetFileName(dir)}\\version.dll " +
                                  $"(backed up, sha {entry.OriginalSha[..12]})");
            }
            // The same payload bytes go to every bin folder. RecordInstalled has to come after
            // this write so the entry describes the bytes now on disk, which is what Verify later
            // compares.
            File.WriteAllBytes(target, bytes);
            ledger.RecordInstalled(entry);
            Log.Info($"wrote {target} ({bytes.Length:N0} bytes)");
        }

        if (displaced.Count > 0)
        {
            DisplacedModWarning =
                "NOTE: another mod was already using version.dll in your DCS folder:\n    "
                + string.Join("\n    ", displaced) +
                "\n\nOnly one mod can use that slot, so it is disabled while this one is "
                + "installed. Uninstalling puts the original file back exactly as it was.";
            // Newlines are flattened so the warning takes a single log line.
            Log.Warn(DisplacedModWarning.Replace("\n", " "));
        }
    }

    /// <summary>
    /// Looks for a previous version of this overlay deployed as plain files.
    ///
    /// A previous build installed version.dll WITHOUT a ledger. Left alone, this installer would
    /// record that file as "the original" of its own overlay, and Uninstall would "restore" our
    /// overlay back onto disk.
    ///
    /// Our own files carry a marker string, so they can be told apart from anything else
    /// without trusting the ledger.
    /// </summary>
    private UnmanagedVerdict FindUnmanagedDeployment()
    {
        // A ledger exists: the install is managed.
        if (BackupSet.Load() is not null)
            return new UnmanagedVerdict(null, false);

        // This is every version.dll present in the bin folders, whoever wrote it. The next line
        // narrows it to the ones carrying our marker.
        var present = TargetBinDirs()
            .Select(d => Path.Combine(d, "version.dll"))
            .Where(File.Exists)
            .ToList();

        var oursOnDisk = present.Where(IsOurs).ToList();
        if (oursOnDisk.Count == 0)
            return new UnmanagedVerdict(null, false);

        // Our own files, and no predecessor left to deal with -> nothing left to ask.
        if (oursOnDisk.Count == present.Count && !new OverlayRepair(_paths, _config).Survey().AnyPredecessor)
            return new UnmanagedVerdict(null, true);

        Log.Error("found an unmanaged overlay deployment: " + string.Join("; ", oursOnDisk));
        return new UnmanagedVerdict(
            "The overlay is already installed here, but not by this installer:\n\n    "
            + string.Join("\n    ", oursOnDisk) +
            "\n\nInstalling on top of it would make this installer treat the existing overlay as your "
            + "original DCS file, so a later uninstall could not put back whatever was there before "
            + "(for example another mod's version.dll).\n\n"
            + "Use \"Fix Existing Files...\" in the tray menu to sort this out -- it will show you "
            + "what is there and offer to put back whatever the HMD replaced, or remove the HMD files "
            + "so you can install cleanly.",
            false);
    }

    /// <summary>True when a file is one of ours (used by the repair tool to recognise the overlay).</summary>
    public static bool LooksLikeOurOverlay(string path) => IsOurs(path);

    /// <summary>Two generations have been in the wild, so both marker strings count.</summary>
    private static bool IsOurs(string path)
    {
        try
        {
            var bytes = File.ReadAllBytes(path);
            // The whole file is decoded as ASCII. Non-ASCII bytes become '?', but both markers are
            // plain ASCII, so they still match. Any read error counts as "not ours".
            var text = Encoding.ASCII.GetString(bytes);
            return text.Contains("AA stroke pipeline ready", StringComparison.Ordinal)
                || text.Contains("QUADETIX overlay version.dll attached", StringComparison.Ordinal);
        }
        catch { return false; }
    }
    // ------------------------------------------------------------------ export half

    /// <summary>
    /// The mission-route/data half: the feed script, its mission-load hook and the
    /// Export.lua chain entry.
    ///
    /// Nothing in our Export.lua entry is allowed to break the user's other scripts:
    /// the chain is pcall'd, our feed is a separate file, and the chain entry is
    /// removed cleanly on uninstall.
    /// </summary>
    private void InstallExportHalf(ZipArchive zip, BackupSet ledger)
    {
        Directory.CreateDirectory(_paths.ScriptsDir);
        Directory.CreateDirectory(_paths.HooksDir);

        // 1) The feed script.
        var feed = Path.Combine(_paths.ScriptsDir, "hmd_overlay_feed.lua");
        // owned: true means the file is wholly ours, so uninstall deletes it rather than copying a
        // backup over it.
        var feedEntry = ledger.Capture("overlay_feed", feed, merged: false, owned: true, binary: false);
        LuaMerge.WriteLua(feed, Payload.Stamp(Payload.ReadText(zip, "overlay/hmd_overlay_feed.lua"), "hmd_overlay_feed.lua"));
        ledger.RecordInstalled(feedEntry);

        // 2) Mission-load hook, so this works even if the user's Export.lua does not
        //    auto-reload changed scripts.
        var hook = Path.Combine(_paths.HooksDir, "HMD_overlay_hook.lua");
        var hookEntry = ledger.Capture("overlay_hook", hook, merged: false, owned: true, binary: false);
        LuaMerge.WriteLua(hook, Payload.Stamp(Payload.ReadText(zip, "overlay/HMD_overlay_hook.lua"), "HMD_overlay_hook.lua"));
        ledger.RecordInstalled(hookEntry);

        // Files this installer used to deploy under other names. They are ours, identified by
        // exact name, and left behind they would keep feeding a newer overlay stale routes.
        RemoveFormerDeployedLua();

        // 3) Chain from Export.lua.
        var exportLua = Path.Combine(_paths.ScriptsDir, "Export.lua");
        var exportEntry = ledger.Capture("overlay_export_chain", exportLua, merged: true, owned: false, binary: false);

        // Our old block is stripped before a new one is appended, so reinstalling never chains the
        // feed twice. If Export.lua is gone, the backup copy is used as the base, and if there is
        // none either, the file starts empty.
        var existing = File.Exists(exportLua)
            ? LuaMerge.StripBlock(File.ReadAllText(exportLua))
            : (File.Exists(exportEntry.BackupPath) ? File.ReadAllText(exportEntry.BackupPath) : "");

        // Both require and dofile are pcall'd. A missing lfs or a failing feed only logs an error
        // and never stops the rest of the user's Export.lua.
        var snippet = new StringBuilder()
            .AppendLine("do")
            .AppendLine("    local ok_lfs, lfs_mod = pcall(require, 'lfs')")
            .AppendLine("    if ok_lfs and lfs_mod and type(lfs_mod.writedir) == 'function' then")
            .AppendLine("        local p = lfs_mod.writedir() .. [[Scripts\\hmd_overlay_feed.lua]]")
            .AppendLine("        local ok, err = pcall(dofile, p)")
            .AppendLine("        if not ok then")
            .AppendLine("            log.write('QUADETIX_OVERLAY', log.ERROR, 'feed failed: ' .. tostring(err))")
            .AppendLine("        end")
            .AppendLine("    end")
            .AppendLine("end")
            .ToString();

        LuaMerge.WriteLua(exportLua, LuaMerge.AppendBlock(existing, snippet));
        ledger.RecordInstalled(exportEntry);
        Log.Info("installed overlay feed, route hook and Export.lua chain entry");
    }

    // ------------------------------------------------------------------ uninstall

    public InstallResult Uninstall(Action<int, string, string>? progress = null)
    {
        try
        {
            void Step(int percent, string headline, string detail = "") => progress?.Invoke(percent, headline, detail);
            Step(5, "Checking...");

            if (IsDcsRunning(_paths.InstallDir))
                return new InstallResult(false, "DCS is running. Close it before uninstalling.");

            var ledger = BackupSet.Load();
            if (ledger is null)
            {
                // No ledger does not mean "no overlay". A previous build predates the ledger
                // entirely, yet sits as files on disk -- so reporting "nothing to do" here would
                // leave an unremovable install behind.
                var survey = new OverlayRepair(_paths, _config).Survey();
                // Installed is cleared and saved even when HMD files are still present without a
                // ledger.
                _config.Installed = false;
                _config.Save();

                if (!survey.AnythingOfOurs)
                    return new InstallResult(true, "Nothing to remove -- no HMD files were found in this DCS install.");

                return new InstallResult(false,
                    "The record of what was installed is missing, so this cannot roll back file by file.\n\n" +
                    "The HMD files ARE still here though. Use \"Fix Existing Files...\" in the tray "
                    + "menu: it finds them directly and can remove them, or put back whatever they replaced.");
            }

            // Only overlay_bin* entries live in the DCS program folder, and the prefix covers
            // overlay_bin_mt as well. Each folder is probed once, and folders that no longer exist
            // are skipped.
            var readOnly = ledger.Entries
                .Where(e => e.RelativeKey.StartsWith("overlay_bin", StringComparison.Ordinal))
                .Select(e => Path.GetDirectoryName(e.OriginalPath) ?? "")
                .Distinct()
                .Where(d => d.Length > 0 && Directory.Exists(d) && !CanWriteTo(d))
                .ToList();
            if (readOnly.Count > 0)
                return new InstallResult(false,
                    "Cannot write to the DCS program folder to restore the original files:\n    "
                    + string.Join("\n    ", readOnly)
                    + (IsElevated ? "" : "\n\nRight-click the installer and Run as administrator."));

            Log.Info("=== overlay uninstall ===");
            int restored = 0, removed = 0, step = 0;
            var failures = new List<string>();
            // Math.Max keeps the divisor at least 1 when the ledger has no entries. With 4
            // entries, integer division gives progress 20, 37, 55 and 72.
            int total = Math.Max(1, ledger.Entries.Count);

            foreach (var e in ledger.Entries)
            {
                // The post-increment means the first entry reports exactly 20.
                Step(20 + (70 * step++ / total), "Putting your files back", Path.GetFileName(e.OriginalPath));
                try
                {
                    // Before any branch below rewrites or deletes the file, FileHistory.Keep
                    // receives its content with our block removed.
                    if (e.IsMerged && File.Exists(e.OriginalPath))
                    {
                        FileHistory.Keep(e.OriginalPath, LuaMerge.StripBlock(File.ReadAllText(e.OriginalPath)));
                    }

                    if (e.WasAbsent)
                    {
                        if (File.Exists(e.OriginalPath))
                        {
                            var stripped = LuaMerge.StripBlock(File.ReadAllText(e.OriginalPath));
                            // A file we created is deleted only when nothing but whitespace would
                            // remain once our block is stripped.
                            if (e.IsMerged && stripped.Trim().Length > 0)
                            {
                                // This file did not exist before us and meanwhile gained OTHER
                                // mods' content. Deleting it would destroy theirs.
                                LuaMerge.WriteLua(e.OriginalPath, stripped);
                                Log.Info(e.RelativeKey + ": another mod has content here; removed our block and kept the file");
                                restored++;
                            }
                            else
                            {
                                File.Delete(e.OriginalPath);
                                removed++;
                            }
                        }
                    }
                    else if (e.IsMerged && File.Exists(e.OriginalPath) && LuaMerge.HasBlock(File.ReadAllText(e.OriginalPath)))
                    {
                        LuaMerge.WriteLua(e.OriginalPath, LuaMerge.StripBlock(File.ReadAllText(e.OriginalPath)));
                        restored++;
                    }
                    else if (e.IsMerged)
                    {
                        Log.Info(e.RelativeKey + ": our block is already gone; left untouched");
                        restored++;
                    }
                    else if (File.Exists(e.BackupPath))
                    {
                        File.Copy(e.BackupPath, e.OriginalPath, overwrite: true);
                        restored++;
                        // Verify the round trip -- if the sha differs the backup is suspect.
                        var restoredSha = BackupSet.Sha256(e.OriginalPath);
                        // The hash is compared only when an original hash was recorded.
                        if (!string.IsNullOrEmpty(e.OriginalSha) && restoredSha != e.OriginalSha)
                            Log.Warn("restored " + e.RelativeKey + " but hash differs from the original");
                    }
                    else
                    {
                        // Throwing sends this entry to the failures list, which in turn keeps the
                        // backup store for a later retry.
                        throw new FileNotFoundException("no backup on disk for " + e.RelativeKey, e.BackupPath);
                    }
                    Log.Info("reverted " + e.RelativeKey + ": " + e.OriginalPath);
                }
                catch (Exception ex)
                {
                    Log.Error("could not revert " + e.RelativeKey, ex);
                    failures.Add(e.OriginalPath + ": " + ex.Message);
                }
            }

            // The VR layer registration is owned outside the core ledger (it is HKCU, not
            // a DCS file), so remove it explicitly rather than relying on the ledger.
            XrLayerInstaller.Remove();
            // These deletions go through TryDeleteFile, so any failure is only logged and never
            // counts toward failures.
            RemoveFormerDeployedLua();
            TryDeleteFile(Path.Combine(_paths.LogsDir, "quadetix_routes_overlay.lua"));
            TryDeleteFile(Path.Combine(_paths.LogsDir, "hmd_overlay_feed.log"));
            // The route feed writes its own file; nothing in the ledger covers it.
            TryDeleteFile(Path.Combine(_paths.LogsDir, "quadetix_routes.lua"));

            // In-cockpit content from earlier builds: removed if still recognisably ours,
            // otherwise moved to quarantine.
            var legacy = new StringBuilder();
            // The quarantine folder is named by local time to the second.
            var oldQuarantine = Path.Combine(OverlayRepair.QuarantineRoot,
                DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            // Legacy files removed here are added to the removed count.
            removed += LegacyCockpitCleanup.Remove(_paths, oldQuarantine, legacy);
            if (legacy.Length > 0)
                Log.Info("legacy cockpit sweep:\n" + legacy);

            // The ledger and backups are cleared only when every entry was reverted. Otherwise a
            // second uninstall still has the backups to work from.
            if (failures.Count == 0)
            {
                BackupSet.Clear();
                _config.Installed = false;
                _config.Save();
            }
            else
            {
                Log.Warn($"keeping the backup store: {failures.Count} file(s) could not be reverted");
            }

            Telemetry.Record("overlay_uninstall", new { restored, removed });
            Log.Info($"=== overlay uninstall complete ({restored} restored, {removed} removed) ===");

            if (failures.Count > 0)
                return new InstallResult(false,
                    $"Uninstalled with problems. {restored} restored, {removed} removed, " +
                    $"but these could not be reverted:\n\n" + string.Join("\n", failures));

            return new InstallResult(true,
                $"Uninstalled. {restored} file(s) restored, {removed} added file(s) removed. " +
                "Any other mod that uses version.dll is active again.");
        }
        catch (Exception ex)
        {
            Log.Error("overlay uninstall failed", ex);
            return new InstallResult(false, "Uninstall failed: " + ex.Message);
        }
    }

    /// <summary>State of the VR helmet display's OpenXR layer.</summary>
    public static string VrStatus() => XrLayerInstaller.Describe();

    /// <summary>
    /// Checks the installed files against the ledger and the current app version.
    /// </summary>
    public InstallResult Verify()
    {
        // Any exception, including a corrupt ledger, becomes a failed result instead of
        // propagating.
        try { return VerifyCore(); }
        catch (Exception ex)
        {
            // A corrupt ledger must be reported, not crash every caller.
            Log.Warn("verify could not complete: " + ex);
            return new InstallResult(false, "Could not check the installed files: " + ex.Message);
        }
    }

    InstallResult VerifyCore()
    {
        var ledger = BackupSet.Load();
        if (ledger is null)
            return new InstallResult(false, "Not installed.");

        var problems = new List<string>();
        foreach (var e in ledger.Entries)
        {
            if (!File.Exists(e.OriginalPath))
            {
                problems.Add("missing: " + e.OriginalPath);
                continue;
            }
            if (e.IsMerged)
            {
                // Merged files may hold other mods' content, so only the presence of our block is
                // checked, not a hash.
                if (!LuaMerge.HasBlock(File.ReadAllText(e.OriginalPath)))
                    problems.Add("feed no longer chained (likely a DCS update): " + e.OriginalPath);
            }
            else if (!string.IsNullOrEmpty(e.InstalledSha) &&
                     BackupSet.Sha256(e.OriginalPath) != e.InstalledSha)
            {
                problems.Add("changed since install: " + e.OriginalPath);
            }
        }

        // A version mismatch is reported even when every file checks out.
        if (ledger.Version != BuildInfo.Version)
            problems.Add("installed files are version " + ledger.Version + ", this app is " + Version.App);

        if (problems.Count == 0)
            return new InstallResult(true, "DCS files: up to date.");

        Log.Warn("verify found issues:\n  " + string.Join("\n  ", problems));
        return new InstallResult(false,
            "Install needs repair:\n\n" + string.Join("\n", problems) +
            "\n\nRe-run Install to repair.");
    }

    /// <summary>
    /// Whether the installed files disagree with the running app in a way the user should be asked
    /// about. Once the user has been asked for this app version, the answer stands.
    /// </summary>
    public static DriftVerdict AssessDrift(string? ledgerVersion, bool ourFilesOnDisk, string appVersion, string? lastPromptedVersion)
    {
        // Already asked for this app version: leave it alone.
        if (lastPromptedVersion == appVersion) return new DriftVerdict(DriftKind.None, ledgerVersion);

        // No ledger at all: either a fresh install (nothing of ours present -> nothing to ask) or a
        // previous build that predates the ledger entirely but left files behind.
        if (ledgerVersion is null)
            return ourFilesOnDisk
                ? new DriftVerdict(DriftKind.NoLedger, null)
                : new DriftVerdict(DriftKind.None, null);

        if (ledgerVersion != appVersion)
            return new DriftVerdict(DriftKind.VersionDrift, ledgerVersion);

        return new DriftVerdict(DriftKind.None, ledgerVersion);
    }

    // ------------------------------------------------------------------ runtime settings

    /// <summary>Re-reads config and bakes the values into the deployed files. Cheap; safe at startup.</summary>
    public void ApplySettings()
    {
        try
        {
            // The feed script constants. The ledger compares hashes, so the stored entry has to be
            // re-hashed after we rewrite the file, or a later verify reports a false change.
            var feed = Path.Combine(_paths.ScriptsDir, "hmd_overlay_feed.lua");
            if (File.Exists(feed))
            {
                var text = File.ReadAllText(feed);
                text = LuaMerge.ApplySetting(text, "SCAN_CONTACTS", "true");
                text = LuaMerge.ApplySetting(text, "DIAG", (_config?.Diagnostics ?? false) ? "true" : "false");
                text = LuaMerge.ApplySetting(text, "TID_BIND", (_config?.TidBindsHmd == true) ? "true" : "false");
                LuaMerge.WriteLua(feed, text);

                var ledger = BackupSet.Load();
                // Paths are matched case-insensitively, as Windows paths are.
                var entry = ledger?.Entries.FirstOrDefault(e => string.Equals(e.OriginalPath, feed, StringComparison.OrdinalIgnoreCase));
                // With no ledger, or no entry for the feed, the file is still rewritten but
                // nothing is re-hashed or saved.
                if (ledger is not null && entry is not null)
                {
                    ledger.RecordInstalled(entry);
                    ledger.Save();
                }
            }

            WriteOverlayCfg();

            // Self-heal the OpenXR layer on every launch: re-registers only if missing or
            // pointing elsewhere, enables/disables by the checkbox.
            if (File.Exists(XrLayerInstaller.DllPath))
                XrLayerInstaller.SetRegistered(_config.VrHelmetDisplay);

            Log.Info($"applied settings: hudblank={_config.HudBlanking} " +
                     $"scale={ScaleForSize(_config.TextSizeMil):0.00} " +
                     $"mono={_config.MonoGreen} vr={_config.VrHelmetDisplay}");
        }
        catch (Exception ex)
        {
            Log.Error("could not apply settings", ex);
        }
    }

    /// <summary>
    /// 17 mil maps to scale 1.00 and 12.75 mil to 0.75. 8.5 mil would give 0.5 and is clamped to
    /// 0.6; 34 mil would give 2.0 and is clamped to 1.5.
    /// </summary>
    static double ScaleForSize(double mil) => Math.Clamp(mil / 17.0, 0.6, 1.5);

    /// <summary>
    /// Bakes the user's settings so the hook does not have to ask the launcher.
    /// The launcher can be down when DCS starts; the overlay still has to work.
    /// </summary>
    private void WriteOverlayCfg()
    {
        // When RootOverride is set, it replaces the per-user folder.
        string dir = Log.RootOverride
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                             @"ValtaTo\QUADETIX");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, "overlay.cfg");

        var lines = new List<string>();
        // Every key written below is dropped first, matched case-insensitively by prefix, so each
        // appears exactly once. Any other lines in the file are kept.
        if (File.Exists(path))
            lines.AddRange(File.ReadAllLines(path).Where(l =>
                !l.StartsWith("scale=", StringComparison.OrdinalIgnoreCase) &&
                !l.StartsWith("flatinvr=", StringComparison.OrdinalIgnoreCase) &&
                !l.StartsWith("vrdist=", StringComparison.OrdinalIgnoreCase) &&
                !l.StartsWith("vreye=", StringComparison.OrdinalIgnoreCase) &&
                !l.StartsWith("diag=", StringComparison.OrdinalIgnoreCase) &&
                !l.StartsWith("enable=", StringComparison.OrdinalIgnoreCase) &&
                !l.StartsWith("tag=", StringComparison.OrdinalIgnoreCase) &&
                !l.StartsWith("brightness=", StringComparison.OrdinalIgnoreCase) &&
                !l.StartsWith("hudblank=", StringComparison.OrdinalIgnoreCase) &&
                !l.StartsWith("mono=", StringComparison.OrdinalIgnoreCase) &&
                !l.StartsWith("visorsync=", StringComparison.OrdinalIgnoreCase) &&
                !l.StartsWith("mainmon=", StringComparison.OrdinalIgnoreCase) &&
                !l.StartsWith("revoked=", StringComparison.OrdinalIgnoreCase)));

        // Invariant culture makes decimals always use '.', so 0.75 is never written as "0,75".
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // `enable=` keeps the overlay's on/off switch in effect when the launcher is not running.
        lines.Add($"enable={(_config.HmdEnabled ? 1 : 0)}");
        string tag = Licence.GlassTag;
        lines.Add("tag=" + tag);
        lines.Add("scale=" + ScaleForSize(_config.TextSizeMil).ToString("0.00", inv));
        lines.Add($"hudblank={(_config.HudBlanking ? 1 : 0)}");
        lines.Add($"mono={(_config.MonoGreen ? 1 : 0)}");
        lines.Add($"visorsync={(_config.VisorSync ? 1 : 0)}");
        lines.Add($"revoked={(_config.LicenceRevoked ? 1 : 0)}");
        // When MainMonitor is blank no line is written. Since the old mainmon= line was stripped
        // above, that also removes any previous value.
        if (!string.IsNullOrWhiteSpace(_config.MainMonitor)) lines.Add("mainmon=" + _config.MainMonitor);
        lines.Add($"flatinvr={(_config.FlatDisplayInVr ? 1 : 0)}");
        lines.Add("vrdist=" + _config.VrDistanceM.ToString("0.00", inv));
        // The eye setting is written as a whole number.
        lines.Add($"vreye={(int)_config.VrEye}");
        lines.Add($"diag={(_config.Diagnostics ? 1 : 0)}");
        lines.Add("brightness=" + _config.Brightness.ToString("0.00", inv));

        File.WriteAllLines(path, lines);
    }

    /// <summary>Files laid down by an earlier build of this installer under names no longer used.</summary>
    public IReadOnlyList<string> FormerDeployedLua() => new[]
    {
        Path.Combine(_paths.ScriptsDir, "quadetix_overlay_feed.lua"),
        Path.Combine(_paths.HooksDir, "QUADETIX_overlay_hook.lua"),
        Path.Combine(_paths.LogsDir, "quadetix_overlay_feed.log"),
    };

    private void RemoveFormerDeployedLua()
    {
        foreach (var file in FormerDeployedLua())
        {
            // Only files that are present get logged.
            if (!File.Exists(file)) continue;
            TryDeleteFile(file);
            Log.Info("removed a file deployed under the previous name: " + file);
        }
    }

    /// <summary>
    /// Errors are logged and never thrown, so cleanup continues.
    /// </summary>
    private static void TryDeleteFile(string file)
    {
        try { if (File.Exists(file)) File.Delete(file); }
        catch (Exception ex) { Log.Warn("could not remove " + file + ": " + ex.Message); }
    }

    // ------------------------------------------------------------------ helpers

    /// <summary>
    /// True only if a running <c>DCS.exe</c> belongs to <paramref name="installDir"/>.
    /// With no folder given, any running DCS counts. A DCS process whose path cannot be
    /// read is assumed to belong to this install.
    /// </summary>
    public static bool IsDcsRunning(string? installDir)
    {
        // The process name is matched without the .exe extension.
        var procs = Process.GetProcessesByName("DCS");
        try
        {
            if (procs.Length == 0) return false;

            // No folder named: any DCS counts.
            if (string.IsNullOrWhiteSpace(installDir)) return true;

            // The separator is appended after trimming, so an install at "C:\DCS World" does not match
            // "C:\DCS World OpenBeta\bin\DCS.exe".
            string dir = Path.GetFullPath(installDir)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string prefix = dir + Path.DirectorySeparatorChar;

            foreach (var p in procs)
            {
                string? exe = null;
                try { exe = p.MainModule?.FileName; }
                catch { /* no path for this one */ }

                // Cannot tell WHICH install it belongs to, so err on the side of caution.
                if (exe is null)
                {
                    Log.Warn("a DCS process is running whose path cannot be read; assuming it is this one");
                    return true;
                }
                if (Path.GetFullPath(exe).StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            Log.Info($"{procs.Length} DCS process(es) running, none from {dir} -- not blocking");
            return false;
        }
        finally
        {
            // Every process object is released on every path, including the early returns.
            foreach (var p in procs) p.Dispose();
        }
    }

    /// <summary>
    /// A non-null Refusal means refuse. AdoptOurOrphans means treat the marker-verified files as
    /// ours.
    /// </summary>
    private sealed record UnmanagedVerdict(string? Refusal, bool AdoptOurOrphans);
}

/*
 * Locates a DCS World install folder and its per-user Saved Games write folder, and derives every
 * other path from those two. Discover resolves Saved Games first, then the install (from dcs.log,
 * the registry, then a scan of fixed drives). When no Saved Games override was given, it
 * re-resolves Saved Games using the install's variant file. FindSavedGames and
 * NormaliseSavedGamesDir share one rule: a candidate counts only if it contains Config, a name
 * matching the variant wins, and otherwise the most recently written folder wins. IsValid then
 * checks the result and builds the message shown to the user.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace QUADETIX.Core;

/// <summary>All the paths the project needs.</summary>
public sealed class DcsPaths
{
    /// <summary>
    /// Root of the game install; empty when discovery found nothing, which IsValid reports as a
    /// missing folder.
    /// </summary>
    public string InstallDir { get; init; } = "";   // D:\DCS World
    /// <summary>
    /// Per-user write folder; discovery only picks folders that have a Config subfolder.
    /// </summary>
    public string SavedGamesDir { get; init; } = ""; // C:\Users\<you>\Saved Games\DCS

    /// <summary>
    /// Derived paths are recomputed on each read, so they follow InstallDir and SavedGamesDir; with
    /// an empty base, Path.Combine yields a relative path.
    /// </summary>
    public string F14BuCockpit => Path.Combine(InstallDir, @"Mods\aircraft\F14BU\Cockpit");
    public string ScriptsDir   => Path.Combine(SavedGamesDir, "Scripts");
    public string HooksDir     => Path.Combine(ScriptsDir, "Hooks");
    public string LogsDir      => Path.Combine(SavedGamesDir, "Logs");
    public string BinDir       => Path.Combine(InstallDir, "bin");
    public string BinMtDir     => Path.Combine(InstallDir, "bin-mt");

    /// <summary>True when both halves of a DCS install are present.</summary>
    public bool IsValid(out string problem)
    {
        // Checks run in the order install, module, Saved Games, so only the first failure is
        // reported.
        if (string.IsNullOrWhiteSpace(InstallDir) || !Directory.Exists(InstallDir))
        {
            problem = "DCS World folder not found."; return false;
        }
        // A device_init.lua in the module's Cockpit folder is the test that the F-14B(U) module is
        // installed under this folder.
        if (!File.Exists(Path.Combine(F14BuCockpit, "device_init.lua")))
        {
            problem = "The F-14B(U) module was not found in:\n\n    " + InstallDir
                    + "\n\nIf that is not your DCS folder, use \"Set DCS Folder...\" and pick the one"
                    + " containing bin and Mods.";
            return false;
        }
        if (string.IsNullOrWhiteSpace(SavedGamesDir) || !Directory.Exists(SavedGamesDir))
        {
            // SavedGamesRoots is re-run here only to list the searched folders in the message; an
            // empty list is replaced by a single explanatory line.
            var tried = SavedGamesRoots();
            problem = "Your DCS Saved Games folder was not found.\n\n"
                    + "I looked in:\n\n    "
                    + string.Join("\n    ", tried.Count == 0 ? new[] { "(Windows reports no Saved Games folder on this PC)" } : tried.ToArray())
                    + "\n\nWindows lets you move Saved Games anywhere. If yours is somewhere else,"
                    + " use \"Set Saved Games Folder...\" in Setup & Repair and pick the DCS folder"
                    + " inside it (the one containing Config and Logs).";
            return false;
        }
        problem = "";
        return true;
    }

    /// <param name="savedOverride">A specific DCS folder inside Saved Games (what the user picked).</param>
    public static DcsPaths Discover(string? installOverride = null, string? savedOverride = null)
    {
        // Saved Games is resolved first because FindInstall reads dcs.log from it; an explicit
        // override bypasses discovery.
        var save = savedOverride ?? FindSavedGames() ?? "";
        // An install override is walked up to the folder holding bin and Mods. Without one, the
        // search starts from the Saved Games folder. An empty string means nothing was found.
        var inst = NormaliseInstallDir(installOverride) ?? FindInstall(save) ?? "";

        // A user may have moved Saved Games anywhere (very common with Documents folder redirection),
        // so a chosen install folder alone must still let us find our own files.
        if (savedOverride is null && inst.Length > 0)
        {
            // Given an install folder, FindSavedGames prefers the write folder whose name matches
            // that install's variant, so this can replace the first guess, which was chosen by
            // latest write time.
            var fromInstall = FindSavedGames(inst);
            if (fromInstall is not null) save = fromInstall;
        }
        return new DcsPaths { InstallDir = inst, SavedGamesDir = save };
    }

    /// <summary>Accept the install folder or any folder below it, and always return the folder that
    /// owns bin + Mods.</summary>
    public static string? NormaliseInstallDir(string? hint)
    {
        // Blank input, including null, is returned unchanged.
        if (string.IsNullOrWhiteSpace(hint)) return hint;
        var cur = hint;
        // Walks up at most eight levels; for example, D:\DCS World\Mods\aircraft returns D:\DCS
        // World at i=2. The try wraps only the check, so an exception returns the original hint,
        // as does finding no qualifying level.
        for (int i = 0; i < 8 && !string.IsNullOrEmpty(cur); i++, cur = Path.GetDirectoryName(cur))
            try
            {
                if (Directory.Exists(Path.Combine(cur, "bin")) && Directory.Exists(Path.Combine(cur, "Mods")))
                    return cur;
            }
            catch { return hint; }
        return hint;
    }

    /// <summary>Ground truth: the "Command line:" startup line in dcs.log names the executable, whose
    /// folder above bin is the install.</summary>
    static string? FindInstallFromLog(string savedGamesDir)
    {
        // Any I/O or parse failure ends the search with null.
        try
        {
            var log = Path.Combine(savedGamesDir, "Logs", "dcs.log");
            if (!File.Exists(log)) return null;
            // FileShare.ReadWrite lets the log be read while the game still has it open for
            // writing.
            using var fs = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var sr = new StreamReader(fs);
            // Only the first 200 lines are scanned; the first executable whose grandparent folder
            // exists wins.
            for (int i = 0; i < 200; i++)
            {
                var line = sr.ReadLine();
                if (line == null) break;
                var at = line.IndexOf("Command line:", StringComparison.Ordinal);
                if (at < 0) continue;
                var rest = line[(at + "Command line:".Length)..].Trim();
                string exe;
                // A quoted executable path may contain spaces, so it is cut at the closing quote,
                // and an unterminated quote skips the line; an unquoted path ends at the first
                // space.
                if (rest.StartsWith('"'))
                {
                    var close = rest.IndexOf('"', 1);
                    if (close < 0) continue;
                    exe = rest.Substring(1, close - 1);
                }
                else
                {
                    var sp = rest.IndexOf(' ');
                    exe = sp < 0 ? rest : rest[..sp];
                }
                exe = exe.Replace('/', '\\');   // the log may mix both separators
                // For D:\DCS World\bin\DCS.exe this gives D:\DCS World\bin and then D:\DCS World;
                // here the root is only checked to exist, and FindInstall applies the full
                // IsDcsInstall test.
                var binDir = Path.GetDirectoryName(exe);           // ...\bin
                var root = binDir == null ? null : Path.GetDirectoryName(binDir);
                if (root != null && Directory.Exists(root)) return root;
            }
        }
        catch { }
        return null;
    }

    static string? FindInstall(string savedGamesDir)
    {
        // Sources are tried in order: the log, the registry, then a fixed list of common folders
        // on each drive, and each candidate must pass IsDcsInstall.
        var fromLog = FindInstallFromLog(savedGamesDir);
        if (IsDcsInstall(fromLog)) return fromLog;

        // Current user is tried before machine and 64-bit before 32-bit views; an exception in one
        // combination only moves on to the next.
        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                    using var dcs = baseKey.OpenSubKey(@"SOFTWARE\Eagle Dynamics\DCS World");
                    // The vendor key's Path value is checked first; otherwise any uninstall entry
                    // whose DisplayName contains DCS World (case-insensitive) supplies its
                    // InstallLocation.
                    if (dcs?.GetValue("Path") is string p && IsDcsInstall(p)) return p;

                    using var uninstall = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                    if (uninstall is null) continue;
                    foreach (var sub in uninstall.GetSubKeyNames())
                    {
                        using var k = uninstall.OpenSubKey(sub);
                        if (k?.GetValue("DisplayName") is not string name ||
                            !name.Contains("DCS World", StringComparison.OrdinalIgnoreCase)) continue;
                        if (k.GetValue("InstallLocation") is string loc && IsDcsInstall(loc)) return loc;
                    }
                }
                catch { }
            }

        foreach (var drive in DriveInfo.GetDrives())
        {
            // Only fixed drives that are ready are probed.
            if (drive.DriveType != DriveType.Fixed || !drive.IsReady) continue;
            var root = drive.RootDirectory.FullName;
            foreach (var rel in new[] {
                @"Program Files\Eagle Dynamics\DCS World",
                @"Program Files\Eagle Dynamics\DCS World OpenBeta",
                @"Eagle Dynamics\DCS World",
                @"DCS World", @"DCS\DCS World", @"Games\DCS World", @"DCS World OpenBeta", @"DCS-OB",
                @"SteamLibrary\steamapps\common\DCSWorld",
                @"Steam\steamapps\common\DCSWorld",
                @"Program Files (x86)\Steam\steamapps\common\DCSWorld",
            })
            {
                var candidate = Path.Combine(root, rel);
                if (IsDcsInstall(candidate)) return candidate;
            }
        }
        return null;
    }

    /// <summary>Test hook: when set, SavedGamesRoots() uses only this folder instead of asking
    /// Windows.</summary>
    public static string? SavedGamesRootOverride { get; set; }

    /// <summary>
    /// Returns existing Saved Games roots, trimmed of trailing backslashes and deduplicated
    /// case-insensitively, in priority order: known-folder API, the two shell-folder registry keys,
    /// the profile default, then the OneDrive location.
    /// </summary>
    public static IReadOnlyList<string> SavedGamesRoots()
    {
        var roots = new List<string>();
        void Add(string? p)
        {
            if (string.IsNullOrWhiteSpace(p)) return;
            var full = p.Trim().TrimEnd('\\');
            try { if (!Directory.Exists(full)) return; } catch { return; }
            if (!roots.Any(r => string.Equals(r, full, StringComparison.OrdinalIgnoreCase))) roots.Add(full);
        }

        // With the override set, no Windows source is consulted and the list holds at most that
        // one folder.
        if (SavedGamesRootOverride is { } over) { Add(over); return roots; }

        // The string from SHGetKnownFolderPath is copied and then freed with FreeCoTaskMem only
        // when the call returns zero; an exception is logged, not thrown.
        try { if (NativeMethods.SHGetKnownFolderPath(in NativeMethods.FolderIdSavedGames, 0, IntPtr.Zero, out var p) == 0) try { Add(Marshal.PtrToStringUni(p)); } finally { Marshal.FreeCoTaskMem(p); } }
        catch (Exception e) { Log.Warn("SHGetKnownFolderPath(SavedGames) failed: " + e.Message); }
        foreach (var key in new[] { @"Software\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders",
                                    @"Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders" })
        {
            try
            {
                // The value is read unexpanded and expanded here so environment references
                // resolve; its name is the same identifier as FolderIdSavedGames.
                using (var k = Registry.CurrentUser.OpenSubKey(key))
                    if (k?.GetValue("{4C5C32FF-BB9D-43B0-B5B4-2D72E54EAAA4}", null,
                        RegistryValueOptions.DoNotExpandEnvironmentNames) is string raw && raw.Length > 0)
                        Add(Environment.ExpandEnvironmentVariables(raw));
            }
            catch { }
        }
        Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Saved Games"));
        // An unset OneDrive variable is treated as an empty prefix.
        Add(Path.Combine(Environment.GetEnvironmentVariable("OneDrive") ?? "", "Saved Games"));
        return roots;
    }

    /// <summary>The user data folder DCS names for this install variant: <c>DCS</c> for a normal
    /// install, <c>DCS.openbeta</c> for the open beta. A machine can have both, and getting the
    /// variant wrong means every save/color/option lands in the other copy of the game.</summary>
    public static string? VariantFolderName(string? installDir)
    {
        // dcs_variant.txt is checked before variant.txt, and a read error moves on to the next
        // file. A file containing openbeta gives DCS.openbeta; an empty file gives DCS.
        if (string.IsNullOrWhiteSpace(installDir)) return null;
        foreach (var file in new[] { "dcs_variant.txt", "variant.txt" })
            try
            {
                var f = Path.Combine(installDir, file);
                if (!File.Exists(f)) continue;
                var v = File.ReadAllText(f).Trim();
                return v.Length == 0 ? "DCS" : "DCS." + v;
            }
            catch { }
        // Without any variant file, an existing install maps to DCS; a missing folder gives null,
        // so callers skip variant matching.
        try { return Directory.Exists(installDir) ? "DCS" : null; } catch { return null; }
    }

    static bool IsWriteDir(string d)
    {
        // A folder qualifies as a write folder only if it has a Config subfolder; errors count as
        // no.
        try { return Directory.Exists(Path.Combine(d, "Config")); } catch { return false; }
    }

    /// <summary>
    /// Keeps letters and digits and lower-cases them, so DCS.openbeta and DCS_OpenBeta both become
    /// dcsopenbeta and compare equal.
    /// </summary>
    static string VariantKey(string name)
        => new string(name.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

    public static string? FindSavedGames(string? installDir = null)
    {
        var roots = SavedGamesRoots();
        var candidates = new List<string>();
        foreach (var root in roots)
        {
            // Only direct subfolders named DCS* that pass IsWriteDir become candidates; an
            // unreadable root is logged and skipped.
            try { candidates.AddRange(Directory.GetDirectories(root, "DCS*").Where(IsWriteDir)); }
            catch (Exception e) { Log.Warn($"could not search {root}: {e.Message}"); }
        }
        Log.Info($"Saved Games roots: {(roots.Count == 0 ? "(none)" : string.Join(" | ", roots))}; " +
                 $"write dirs: {(candidates.Count == 0 ? "(none)" : string.Join(" | ", candidates))}");
        if (candidates.Count == 0) return null;

        // dcs_variant.txt is the game's own statement of the variant.
        var want = VariantFolderName(installDir);
        if (want is not null)
        {
            var match = candidates.FirstOrDefault(c => VariantKey(Path.GetFileName(c)) == VariantKey(want));
            if (match is not null) { Log.Info($"write dir {match} matches {want} (dcs_variant.txt)"); return match; }
        }
        // With no variant match, or no install folder to take one from, the most recently written
        // candidate wins; candidates is known to be non-empty here.
        return candidates.OrderByDescending(Directory.GetLastWriteTimeUtc).First();
    }

    /// <summary>
    /// Accepts a write folder, a Saved Games root holding write folders, or a folder up to three
    /// levels inside a write folder, and returns the write folder. Anything else, or any exception,
    /// returns the hint unchanged.
    /// </summary>
    public static string? NormaliseSavedGamesDir(string? hint, string? installDir = null)
    {
        if (string.IsNullOrWhiteSpace(hint)) return hint;
        try
        {
            if (IsWriteDir(hint)) return hint;

            // When the hint is a root with DCS* write folders, the same variant-then-newest rule
            // as FindSavedGames picks one.
            var across = Directory.GetDirectories(hint, "DCS*").Where(IsWriteDir).ToList();
            if (across.Count > 0)
            {
                var want = VariantFolderName(installDir);
                if (want is not null)
                {
                    var m = across.FirstOrDefault(c => VariantKey(Path.GetFileName(c)) == VariantKey(want));
                    if (m is not null) return m;
                }
                return across.OrderByDescending(Directory.GetLastWriteTimeUtc).First();
            }

            // For example, a hint of ...\Saved Games\DCS\Logs reaches ...\Saved Games\DCS at the
            // first step.
            var cur = Path.GetDirectoryName(hint);
            for (int i = 0; i < 3 && !string.IsNullOrEmpty(cur); i++, cur = Path.GetDirectoryName(cur))
                if (IsWriteDir(cur)) return cur;
            return hint;
        }
        catch { return hint; }
    }

    /// <summary>
    /// An install needs Mods plus either bin or bin-mt, whereas NormaliseInstallDir requires bin.
    /// </summary>
    internal static bool IsDcsInstall(string? d)
        => !string.IsNullOrWhiteSpace(d) && Directory.Exists(d)
           && Directory.Exists(Path.Combine(d, "Mods"))
           && (Directory.Exists(Path.Combine(d, "bin")) || Directory.Exists(Path.Combine(d, "bin-mt")));

    static class NativeMethods
    {
        /// <summary>
        /// Returns zero on success and hands back a string the caller must free with CoTaskMemFree.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern int SHGetKnownFolderPath(in Guid rfid, uint flags, IntPtr token, out IntPtr path);

        /// <summary>
        /// The same identifier is used as the registry value name in SavedGamesRoots.
        /// </summary>
        public static readonly Guid FolderIdSavedGames = new("4C5C32FF-BB9D-43B0-B5B4-2D72E54EAAA4");
    }
}

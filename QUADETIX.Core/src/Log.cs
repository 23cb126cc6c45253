using System.Text;

namespace QUADETIX.Core;

public static class Log
{
    /// <summary>
    /// Serialises both the one-time migration and every write. Write reads LogDir inside this lock,
    /// which can enter EnsureMigrated and lock again on the same thread; Monitor is re-entrant, so
    /// that does not deadlock.
    /// </summary>
    private static readonly object Gate = new();
    // Diagnostics write to LocalAppData. Older versions used the Roaming home,
    // which is migrated on first use.
    // Set by the test suite so touching LogDir cannot create %LOCALAPPDATA%\ValtaTo.
    public static string? RootOverride { get; set; }

    // Resolved on demand, because the migration below has to run BEFORE the first
    // write: resolving this in the static constructor would have created the Local
    // home, and the migration refuses to overwrite what already exists there.
    private static volatile bool _migrated;

    public static string LogDir
    {
        get
        {
            // With an override set, neither the Roaming nor the Local home is ever touched and no
            // migration runs.
            if (RootOverride is { } root) return root;
            EnsureMigrated();
            return LocalHome;
        }
    }
    private static string LocalHome => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ValtaTo", "QUADETIX");
    private static string RoamingHome => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "ValtaTo", "QUADETIX");
    public static string LogFile => Path.Combine(LogDir, "quadetix-installer.log");

    // Triggered lazily off the first LogDir access (every reader and writer in
    // this process goes through it), so any entry point that touches the home gets it.
    private static void EnsureMigrated()
    {
        // Volatile fast path: after the first call, later ones return without taking the lock.
        if (_migrated) return;
        lock (Gate)
        {
            if (_migrated) return;
            // Set before migrating, not after. MigrateDataHome logs through Info, which reaches
            // LogDir and this method again on the same thread; the flag makes that nested call
            // return here instead of recursing. It also means a failed migration is never retried
            // in this process.
            _migrated = true;          // once per process; never again
            try
            {
                if (Directory.Exists(RoamingHome))
                    MigrateDataHome(RoamingHome, LocalHome);
            }
            catch (Exception ex)
            {
                // If this cannot move the home, every writer will create the
                // empty Local one and the old data stays where it was, which is
                // recoverable by hand. Failing here is not.
                try { Warn("data-home migration failed; carrying on from the Local home: " + ex.Message); } catch { /* the first write itself is what may have failed */ }
            }
        }
    }

    // Owned names only -- a fixed list rather than every root-level entry,
    // so nothing else that happens to sit in the folder is moved.
    private static readonly string[] OwnedDataNames =
    {
        "quadetix-installer.log", "quadetix-installer.log.1", "quadetix-events.jsonl",
        "config.json", "licence.key", "install.json",
        "backup", "quarantine", "updates"
    };

    /// <summary>Moves the installer's own data out of the retired Roaming home into the Local one.</summary>
    /// <remarks>
    /// Move, never copy: a copy would leave two "current" settings files and two
    /// event sinks. A destination that already exists wins and the source item is
    /// left behind. Anything not moved is named in the log line, and a note is
    /// written into the old folder saying where the data went. A folder that already holds
    /// that note was migrated before, and is left as it is.
    /// </remarks>
    public static DataMigrationReport MigrateDataHome(string oldDir, string newDir)
    {
        var moved = new List<string>();
        var skipped = new List<string>();
        // Nothing in a migrated folder is read again, so a later start neither logs a second
        // migration nor moves a left-behind item over data that has changed since.
        if (File.Exists(Path.Combine(oldDir, "README.txt"))) return new DataMigrationReport(moved, skipped);
        // Created first so each move has an existing parent. This runs after the existence test in
        // EnsureMigrated, so that test never sees a Local home made by this call.
        Directory.CreateDirectory(newDir);
        foreach (var name in OwnedDataNames)
        {
            var src = Path.Combine(oldDir, name);
            var dst = Path.Combine(newDir, name);
            try
            {
                var isDir = Directory.Exists(src);
                if (!isDir && !File.Exists(src)) continue;       // nothing of ours here
                // Directory.Move cannot merge into an existing folder, and File.Move without
                // overwrite throws, so an existing destination is skipped rather than attempted.
                if (Directory.Exists(dst) || File.Exists(dst))
                {
                    skipped.Add($"{name} (already present in the new home)");
                    continue;
                }
                // A failed move, such as a locked file, only lands that name in skipped; the loop
                // carries on with the rest.
                if (isDir) Directory.Move(src, dst);
                else File.Move(src, dst);
                moved.Add(name);
            }
            catch (Exception ex) { skipped.Add($"{name} ({ex.GetType().Name}: {ex.Message})"); }
        }
        // This note is the only thing on disk that says the old home is no longer read.
        try
        {
            File.WriteAllText(Path.Combine(oldDir, "README.txt"),
                "This folder is no longer used." + Environment.NewLine +
                "The QUADETIX installer's data moved to: " + newDir + Environment.NewLine +
                $"Moved {DateTime.Now:yyyy-MM-dd HH:mm:ss} by version {Version.App}." + Environment.NewLine +
                "Files here were observed vanishing (cause never identified), which is why the data " +
                "now lives beside the overlay's own files in Local AppData. Nothing in this folder is " +
                "read any more; it is left in place deliberately so future forensics can see what " +
                "remained." + Environment.NewLine);
        }
        catch { /* the note is best-effort */ }
        // Example: "moved [config.json, backup]; left behind [licence.key (already present in the
        // new home)]". The left-behind part appears only when something was skipped.
        var summary = $"data home migrated: {oldDir} -> {newDir}; " +
                      $"moved [{string.Join(", ", moved)}]" +
                      (skipped.Count > 0 ? $"; left behind [{string.Join(", ", skipped)}]" : "") +
                      " -- the old folder is abandoned in place";
        // Logged after the moves, with the flag already set, so this line goes into the log file
        // in the new home.
        Info(summary);
        return new DataMigrationReport(moved, skipped);
    }

    public static void Info(string message) => Write("INFO ", message);
    public static void Warn(string message) => Write("WARN ", message);
    public static void Error(string message) => Write("ERROR", message);
    public static void Error(string message, Exception ex) => Write("ERROR", $"{message}{Environment.NewLine}{ex}");

    private static void Write(string level, string message)
    {
        try
        {
            lock (Gate)
            {
                // Recreated on every write, so a folder deleted while running comes back.
                Directory.CreateDirectory(LogDir);
                // One-file rotation, bounded so it can't grow without limit on a user's machine.
                var info = new FileInfo(LogFile);
                // The size check runs before appending, so the file can pass 1,000,000 bytes by
                // one line. Together with the single ".1" file, that keeps roughly 2 MB at most.
                if (info.Exists && info.Length > 1_000_000)
                {
                    var old = LogFile + ".1";
                    // File.Move will not overwrite, so the previous ".1" goes first. Deleting a
                    // missing file does not throw.
                    File.Delete(old);
                    File.Move(LogFile, old);
                }
                var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} {message}{Environment.NewLine}";
                File.AppendAllText(LogFile, line, Encoding.UTF8);
            }
        }
        catch
        {
            // Logging must never be able to take the installer down with it.
        }
    }

    /// <summary>
    /// Gathers everything useful for a bug report into one file on the Desktop:
    /// the installation facts, the user's settings, whether DCS initialised the
    /// helmet on its last run, the installer log, the event log and the add-on's
    /// lines from DCS's own log.
    /// </summary>
    public static string ExportDiagnostics(DcsPaths paths, AppConfig config)
    {
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        // Stamped to the second, so repeated exports keep separate files unless two land in the
        // same second.
        var outFile = Path.Combine(desktop, $"F14BU-HMD-diagnostics-{DateTime.Now:yyyyMMdd-HHmmss}.txt");
        var sb = new StringBuilder();
        sb.AppendLine("F-14B(U) Fictional HMD -- diagnostics bundle");
        sb.AppendLine($"generated : {DateTime.Now:u}");
        sb.AppendLine($"version   : {Version.App}  build {Version.Build}");
        sb.AppendLine($"windows   : {Environment.OSVersion}");
        sb.AppendLine($"dcs       : {paths.InstallDir}");
        sb.AppendLine($"savedgames: {paths.SavedGamesDir}");
        sb.AppendLine($"installed : {config.Installed}");
        sb.AppendLine($"dcs build : {Telemetry.DcsVersion(paths)}");
        sb.AppendLine($"settings  : diagnostics={config.Diagnostics} cueing={config.CueingEnabled} channel={config.UpdateChannel}");
        var init = Telemetry.HelmetInitialisedLastRun(paths);
        sb.AppendLine("helmet    : " + (init == null ? "unknown (DCS has not run, or the F-14B(U) was not flown)"
                                                      : init == true ? "initialised on the last DCS run"
                                                                     : "DID NOT initialise on the last DCS run"));
        sb.AppendLine(new string('-', 70));
        Append(sb, "INSTALLER LOG", LogFile, 400);
        Append(sb, "EVENTS", Telemetry.EventFile, 200);
        // The overlay's lines live in DCS's own log; only those are kept.
        Append(sb, "DCS LOG (QUADETIX lines)", Path.Combine(paths.LogsDir, "dcs.log"), 200, "F14BU_QUADETIX");
        File.WriteAllText(outFile, sb.ToString(), Encoding.UTF8);
        Info($"diagnostics exported to {outFile}");
        return outFile;
    }

    // Another process may still be appending to these files, so opening them
    // exclusively could be refused. Copy aside under a share that permits the
    // writer, then read the copy.
    private static void Append(StringBuilder sb, string title, string path, int maxLines, string? filter = null)
    {
        sb.AppendLine().AppendLine($"===== {title} ({path}) =====");
        string? copy = null;
        try
        {
            if (!File.Exists(path)) { sb.AppendLine("(not present)"); return; }
            // GetTempFileName creates an empty file; File.Create truncates and reuses it.
            copy = Path.GetTempFileName();
            // ReadWrite and Delete sharing let a live writer keep appending, and let rotation
            // rename the file, while the copy is taken.
            using (var src = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var dst = File.Create(copy))
                src.CopyTo(dst);
            var lines = File.ReadLines(copy);
            // The filter runs before TakeLast, so the cap is the last N matching lines, not the
            // matches among the last N lines.
            if (filter is not null) lines = lines.Where(l => l.Contains(filter, StringComparison.OrdinalIgnoreCase));
            foreach (var l in lines.TakeLast(maxLines)) sb.AppendLine(l);
        }
        catch (Exception ex) { sb.AppendLine($"(unreadable: {ex.Message})"); }
        // The copy goes whether or not it could be read.
        finally { try { if (copy is not null) File.Delete(copy); } catch { } }
    }
}

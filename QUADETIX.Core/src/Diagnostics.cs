using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace QUADETIX.Core;

/// <summary>
/// One click produces a bundle a user can attach to a bug report, so the author
/// never has to ask for logs and never has to ask someone to type a command.
/// </summary>
public static class Diagnostics
{
    public static string Build(DcsPaths paths)
    {
        // Second resolution only. File.Create replaces an existing file of the same name, so two
        // builds within one second leave a single bundle, the later one.
        string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        string bundle = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            $"F14BU-HMD-diagnostics-{stamp}.zip");

        // The archive must be disposed before the path is logged and returned, because the zip's
        // central directory is written on dispose and the file is not a valid zip until then.
        using (var fs = File.Create(bundle))
        using (var zip = new ZipArchive(fs, ZipArchiveMode.Create))
        {
            // Written first so summary.txt is the first entry a reader sees when opening the
            // bundle.
            AddText(zip, "summary.txt", Summary(paths));

            AddFileIfPresent(zip, Log.LogFile, "installer/" + Path.GetFileName(Log.LogFile));
            AddFileIfPresent(zip,
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ValtaTo", "QUADETIX", "xrlayer.log"),
                "overlay/xrlayer.log");
            AddFileIfPresent(zip, BackupSet.LedgerPath, "installer/install.json");

            string overlayLog = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ValtaTo\\QUADETIX\\overlay.log");
            // Only the tail is bundled because this log is appended across sessions; 4000 lines
            // keeps the bundle small.
            AddTail(zip, overlayLog, "overlay/overlay.log", 4000);
            AddFileIfPresent(zip,
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ValtaTo\\QUADETIX\\overlay.cfg"),
                "overlay/overlay.cfg");
            AddTail(zip, FeedLog(paths), "feed/" + Path.GetFileName(FeedLog(paths)), 4000);
            AddTail(zip, Path.Combine(paths.LogsDir, "dcs.log"), "dcs/dcs.log", 3000);
            // The previous DCS session's log, for reports made after a restart.
            AddTail(zip, Path.Combine(paths.LogsDir, "dcs.log.old"), "dcs/dcs.log.old", 3000);

            // Deployed state, in full, because "is my install right?" is the #1 question.
            AddFileIfPresent(zip, Path.Combine(paths.ScriptsDir, "Export.lua"), "dcs/Export.lua");
            AddFileIfPresent(zip, Path.Combine(paths.ScriptsDir, "hmd_overlay_feed.lua"), "feed/hmd_overlay_feed.lua");
        }

        Log.Info("diagnostics bundle written: " + bundle);
        return bundle;
    }

    // ------------------------------------------------------------------ summary

    private static string Summary(DcsPaths paths)
    {
        var sb = new StringBuilder();
        sb.AppendLine("F-14B(U) HMD diagnostics");
        sb.AppendLine("=================");
        sb.AppendLine($"generated      : {DateTime.Now:u}");
        sb.AppendLine($"app version    : {Version.App} ({Version.Build})");
        sb.AppendLine($"deployed vs app: {DescribeDrift(paths)}");
        sb.AppendLine($"windows        : {Environment.OSVersion.VersionString}");
        sb.AppendLine($"elevated       : {OverlayInstaller.IsElevated}");
        sb.AppendLine($"dcs install    : {paths.InstallDir}");
        sb.AppendLine($"dcs saved games: {paths.SavedGamesDir}");
        sb.AppendLine($"savedgames roots: {string.Join(" | ", DcsPaths.SavedGamesRoots())}");
        sb.AppendLine($"dcs variant    : {DcsPaths.VariantFolderName(paths.InstallDir) ?? "(unknown)"}");
        sb.AppendLine($"dcs version    : {Telemetry.DcsVersion(paths)}");
        sb.AppendLine();

        sb.AppendLine("deployed files");
        sb.AppendLine("--------------");
        foreach (var (label, p) in new[]
        {
            ("bin\\version.dll", Path.Combine(paths.BinDir, "version.dll")),
            ("bin-mt\\version.dll", Path.Combine(paths.BinMtDir, "version.dll")),
            ("feed", Path.Combine(paths.ScriptsDir, "hmd_overlay_feed.lua")),
            ("route hook", Path.Combine(paths.HooksDir, "HMD_overlay_hook.lua")),
            ("Export.lua", Path.Combine(paths.ScriptsDir, "Export.lua")),
        })
        {
            if (File.Exists(p))
            {
                var fi = new FileInfo(p);
                string hash = "";
                // The first 12 hex characters are enough to tell builds apart. Any failure leaves
                // the hash empty and the line is still written.
                try { hash = " sha " + BackupSet.Sha256(p)[..12]; } catch { }
                // Label padded to 22 and size right-aligned in 10 with group separators, e.g.
                // "1,234,567 bytes".
                sb.AppendLine($"  {label,-22} {fi.Length,10:N0} bytes  {fi.LastWriteTime:u}{hash}");
            }
            else
            {
                sb.AppendLine($"  {label,-22} MISSING");
            }
        }

        sb.AppendLine();
        sb.AppendLine("F-14B(U) module folder (Heatblur's -- we do not deploy here)");
        sb.AppendLine("------------------------------------------------------------");
        foreach (var (label, path) in LegacyCockpitCleanup.Targets(paths))
        {
            // The folder test runs before any read, so a directory never reaches SafeReadText. An
            // unreadable file reads as "" and is therefore reported as stock.
            string state = !File.Exists(path) && !Directory.Exists(path) ? "not present"
                : Directory.Exists(path) ? "LEGACY FOLDER PRESENT  <-- from the removed in-cockpit build"
                : SafeReadText(path).Contains("QUADETIX", StringComparison.OrdinalIgnoreCase)
                    ? "CONTAINS QUADETIX CONTENT  <-- from the removed in-cockpit build"
                    : "stock, no QUADETIX content";
            sb.AppendLine($"  {label,-34} {state}");
        }

        // The single most decisive check: is the feed chained into Export.lua?
        // If it is not, the overlay can never light up.
        sb.AppendLine();
        string exportLua = Path.Combine(paths.ScriptsDir, "Export.lua");
        // A plain substring test: the name appearing anywhere in the file counts as chained.
        bool chained = File.Exists(exportLua) &&
                       File.ReadAllText(exportLua).Contains("hmd_overlay_feed", StringComparison.OrdinalIgnoreCase);
        sb.AppendLine($"feed chained in Export.lua : {(chained ? "YES" : "NO  <-- overlay will show 'HMD NO FEED'")}");

        // The deployed file is what actually flies, so these cross-checks are the
        // difference between a tray flip and a tray flip that did something.
        string luaPath = Path.Combine(paths.ScriptsDir, "hmd_overlay_feed.lua");
        sb.AppendLine($"{"world scan",-26} : {ReadLuaFlag(luaPath, "SCAN_CONTACTS")}");
        sb.AppendLine($"{"troubleshooting mode",-26} : {ReadLuaFlag(luaPath, "DIAG")}");

        // overlay.cfg is what the overlay process reads. "enable=0" is the tray
        // "OFF" state, and it is the entire reason a user thinks the mod is
        // "installed but not working". Say it loudly in the bundle.
        var enableCfg = ReadCfgFlag("enable");
        sb.AppendLine($"{"helmet display",-26} : {enableCfg ?? "(no overlay.cfg)"}");
        // Only a value of exactly 0 produces "OFF"; a missing key, a missing file or an unreadable
        // file never triggers this warning.
        if (enableCfg == "OFF")
        {
            sb.AppendLine("  <-- THE DISPLAY IS SWITCHED OFF IN THE TRAY. Nothing will be drawn and this is not a fault. Tick Helmet Display.");
        }

        // A tray setting that the deployed feed does not carry is a setting that
        // failed to apply, so say it out loud.
        try
        {
            // If the config cannot be loaded, the whole cross-check collapses to the single
            // "unavailable" line in the catch.
            var config = AppConfig.Load();
            (string Label, string Lua, bool WantOn)[] flags =
            {
                ("Troubleshooting Mode", "DIAG", config.Diagnostics),
                ("HSD Binds Helmet", "TID_BIND", config.TidBindsHmd),
            };
            foreach (var (label, key, wantOn) in flags)
            {
                string feed = ReadLuaFlag(luaPath, key);
                // ReadLuaFlag returns "ON", "ON  (...)", "off", "OFF  <-- ..." or a parenthesised
                // message. Only the first two count as on, so an undeployed feed counts as off and
                // a tray ON is then reported as not applied.
                bool fedOn = feed.StartsWith("ON", StringComparison.Ordinal);
                if (fedOn != wantOn)
                {
                    sb.AppendLine($"{"SETTING NOT APPLIED",-26} : the tray has {label} " +
                        $"{(wantOn ? "ON" : "off")} but the deployed feed says {(fedOn ? "ON" : "off")}. " +
                        "The file is what flies, so this setting is NOT doing what the tray shows. " +
                        "Re-run Install from Setup & Repair, and send this bundle either way.");
                }
            }
        }
        catch (Exception ex)
        {
            sb.AppendLine($"{"setting cross-check",-26} : (unavailable: {ex.GetType().Name})");
        }

        // The OpenXR runtime and headset, as recorded in xrlayer.log.
        string xrLog = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ValtaTo", "QUADETIX", "xrlayer.log");
        sb.AppendLine($"{"openxr runtime",-26} : " +
            FirstMatch(xrLog, "runtime: ", "(no xrlayer.log -- flat, or the layer never loaded)"));
        sb.AppendLine($"{"headset",-26} : " +
            FirstMatch(xrLog, "system: ", "(not recorded)"));

        // Up to four perf lines, indented under the headset line with an empty label.
        foreach (string p in LastLinesStartingWith(FeedLog(paths), "perf:", 4))
        {
            sb.AppendLine($"{"",-26}   {p.Trim()}");
        }

        // The flat window's health, read from the tail of overlay.log.
        sb.AppendLine($"{"flat window",-26} : " +
            MirrorHealth.Describe(MirrorHealth.Read(LastLines(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ValtaTo\\QUADETIX\\overlay.log"), 4000))));

        // The feed-core session survival rate. A "start:" line is written the
        // instant the core boots; a "stop" line only appears when it exits
        // through its own handler. A start with no matching stop means that
        // session died -- crash or external kill. This number turns "it still
        // crashes" reports from anecdote into a rate the author can quote.
        var tally = TallyFeedSessions(FeedLog(paths));
        sb.AppendLine($"{"feed sessions",-26} : " +
            (tally == null
                ? "no feed log found"
                : $"{tally.Total} total, {tally.Clean} clean, {tally.Dirty} DIRTY " +
                  "(no stop line -- crash or kill)"));

        // Is the version.dll currently sitting in bin ours, or a leftover?
        // Either half being stale is the classic "installed but nothing happens" report.
        foreach (var (label, dir) in new[] { ("bin", paths.BinDir), ("bin-mt", paths.BinMtDir) })
        {
            string dll = Path.Combine(dir, "version.dll");
            if (File.Exists(dll))
            {
                // The whole DLL is read into memory. ASCII decoding turns bytes above 127 into
                // '?', and the marker is plain ASCII, so it survives intact.
                bool ours = Encoding.ASCII.GetString(File.ReadAllBytes(dll))
                    .Contains("AA stroke pipeline ready", StringComparison.Ordinal);
                sb.AppendLine($"{label}\\version.dll is ours     : {(ours ? "YES" : "NO  <-- another mod owns this slot")}");
            }
        }

        // Other known interposers sitting next to ours.
        {
            var foreign = new List<string>();
            foreach (var (label, dir) in new[] { ("bin", paths.BinDir), ("bin-mt", paths.BinMtDir) })
            {
                // A missing bin folder is skipped, not reported. A file whose size cannot be read
                // is listed with size 0.
                if (!Directory.Exists(dir)) continue;
                foreach (string name in Interposers.KnownNames)
                {
                    string p = Path.Combine(dir, name);
                    if (!File.Exists(p)) continue;
                    long size = 0;
                    try { size = new FileInfo(p).Length; } catch { }
                    foreign.Add(Interposers.Line(label, name, size));
                }
            }
            sb.AppendLine($"{"other interposers in bin",-26} : " +
                (foreign.Count == 0 ? "(none of the known names)" : string.Join(", ", foreign)));

            // The kept files, in one line, so a report shows whether the safety
            // net has anything in it and how full it is.
            sb.AppendLine($"{"kept file copies",-26} : {FileHistory.Describe()}");

            // The OpenXR layer chain, OpenXR Toolkit and the licence state.
            sb.AppendLine();
            sb.AppendLine(XrLayerInstaller.DescribeChain());
            sb.AppendLine(OpenXrToolkit.Describe());
            sb.AppendLine(Licence.Describe());
        }

        sb.AppendLine();
        // The integrity audit goes last because it scans the whole of dcs.log.
        sb.AppendLine(DescribeIntegrity(paths));

        return sb.ToString();
    }

    /// <summary>
    /// The text after <paramref name="marker"/> on the first line of the log that
    /// carries it, or <paramref name="fallback"/>. Only the first 400 lines are read.
    /// </summary>
    private static string FirstMatch(string path, string marker, string fallback)
    {
        try
        {
            if (!File.Exists(path)) return fallback;
            using var sr = new StreamReader(path);
            // The header is the first few lines; stop well short of the body so
            // a 5 MB log still reads instantly.
            for (int i = 0; i < 400; i++)
            {
                string? line = sr.ReadLine();
                if (line == null) break;
                int at = line.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
                // The match is case-insensitive, and the rest of the line is trimmed, e.g.
                // "Runtime: X 1.2" with marker "runtime: " gives "X 1.2".
                if (at >= 0) return line[(at + marker.Length)..].Trim();
            }
            return fallback;
        }
        catch { return fallback; }
    }

    /// <summary>
    /// The last <paramref name="max"/> lines in the log that start with
    /// <paramref name="prefix"/>, oldest first. Used for the feed's perf lines.
    /// </summary>
    private static List<string> LastLinesStartingWith(string path, string prefix, int max)
    {
        var hits = new List<string>();
        try
        {
            if (!File.Exists(path)) return hits;
            // FileShare.ReadWrite lets this open the log while the feed still holds it open for
            // writing.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var sr = new StreamReader(fs);
            for (string? line; (line = sr.ReadLine()) != null;)
            {
                // Leading whitespace is ignored for the match, but the stored line keeps it, which
                // is why the caller trims.
                if (line.TrimStart().StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    hits.Add(line);
                    // A sliding window: the oldest hit is dropped once there are more than max, so
                    // at most max lines come back, oldest first.
                    if (hits.Count > max) hits.RemoveAt(0);
                }
            }
        }
        catch { }
        return hits;
    }

    private static List<string> LastLines(string path, int max)
    {
        var q = new Queue<string>(max);
        try
        {
            if (!File.Exists(path)) return new List<string>();
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var sr = new StreamReader(fs);
            for (string? line; (line = sr.ReadLine()) != null;)
            {
                // Keeps only the newest max lines. max must be positive; with 0 the first Dequeue
                // throws and the catch returns an empty list.
                if (q.Count == max) q.Dequeue();
                q.Enqueue(line);
            }
        }
        catch { }
        return q.ToList();
    }

    private static string FeedLog(DcsPaths paths)
    {
        string primary = Path.Combine(paths.LogsDir, "hmd_overlay_feed.log");
        if (File.Exists(primary)) return primary;
        // Logs written before the feed was renamed from its prototype name are
        // still the history of this install -- point the bundle at whichever
        // one actually holds the sessions.
        string legacy = Path.Combine(paths.LogsDir, "quadetix_overlay_feed.log");
        // When neither file exists the primary name is returned, so callers' existence checks
        // report the log as absent.
        return File.Exists(legacy) ? legacy : primary;
    }

    private static string SafeReadText(string path)
    {
        // "" on any failure, so callers' Contains tests come out false.
        try { return File.ReadAllText(path); } catch { return ""; }
    }

    /// <summary>
    /// True when a flagged integrity-check path ends with one of the legacy
    /// cleanup targets, taken from its Mods\aircraft part onwards.
    /// </summary>
    private static bool IsLegacyVendorTarget(DcsPaths paths, string flagged)
    {
        // Normalises to backslashes and drops a leading one, so "/Mods/aircraft/X/Cockpit"
        // compares as "Mods\aircraft\X\Cockpit".
        string f = flagged.Replace('/', '\\').TrimStart('\\');
        foreach (var (_, dir) in LegacyCockpitCleanup.Targets(paths))
        {
            string full = dir.Replace('/', '\\');
            int mods = full.IndexOf(@"Mods\aircraft", StringComparison.OrdinalIgnoreCase);
            // Only a flagged path ending in the target's Mods\aircraft tail matches; a target
            // without that segment never matches, and neither does a file beneath a target folder.
            if (mods >= 0 && f.EndsWith(full[mods..], StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// Value of one key in the outer process's plain key=value overlay.cfg, or
    /// null when the file is absent. Reads only -- writing is the tray's job.
    /// </summary>
    private static string? ReadCfgFlag(string key)
    {
        try
        {
            string cfg = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ValtaTo\\QUADETIX", "overlay.cfg");
            // An override root replaces the whole location, not just the base folder.
            if (Log.RootOverride != null) cfg = Path.Combine(Log.RootOverride, "overlay.cfg");
            if (!File.Exists(cfg)) return null;
            // Multiline anchors: the key must start its line and hold an integer. The trailing \s*
            // absorbs the '\r' of CRLF files before $.
            var m = Regex.Match(File.ReadAllText(cfg), @"(?m)^" + Regex.Escape(key) + @"=(-?\d+)\s*$");
            if (!m.Success) return "(not in overlay.cfg)";
            // Only the exact text "0" is OFF; 1, 2 or -1 all read as ON.
            return m.Groups[1].Value == "0" ? "OFF" : "ON";
        }
        catch { return "(unreadable)"; }
    }

    private static string ReadLuaFlag(string luaPath, string key)
    {
        if (!File.Exists(luaPath)) return "(feed not deployed)";
        try
        {
            // The first assignment in the file wins, with or without "local". Only lowercase
            // true/false match.
            var m = Regex.Match(File.ReadAllText(luaPath),
                @"(?m)^\s*(?:local\s+)?" + Regex.Escape(key) + @"\s*=\s*(true|false)\b");
            if (!m.Success) return "(not found in the deployed feed)";
            bool on = m.Groups[1].Value == "true";
            // SCAN_CONTACTS is not a tray switch: every install writes it true,
            // so a false here means a stale deploy. Worth shouting, because
            // nothing else in the bundle says so plainly.
            if (key == "SCAN_CONTACTS")
            {
                return on
                    ? "ON  (contacts are gated on the radar's own scan volume)"
                    : "OFF  <-- STALE DEPLOY. This flag has no tray switch any more and every install writes it true; a false here means the feed was not redeployed, and nothing tactical is being sent at all -- no contacts, no SAM threats, no missile warning, no RWR bearing ring, and no object-export probe. Re-run Install.";
            }

            return on ? "ON" : "off";
        }
        catch (Exception ex) { return "(unreadable: " + ex.GetType().Name + ")"; }
    }

    /// <summary>
    /// Is the deployed payload the same build as this running app? Saying which
    /// way round a mismatch is saves a support round-trip.
    /// </summary>
    private static string DescribeDrift(DcsPaths paths)
    {
        try
        {
            // A ledger, when present, decides the result. The file probes below run only when
            // there is no ledger.
            var b = BackupSet.Load();
            if (b != null)
                return b.Version == BuildInfo.Version
                    ? "MATCH"
                    : $"DRIFT -- files are v{b.Version}, app is v{Version.App} (Fix Existing Files never run?)";

            bool deployed = OverlayInstaller.LooksLikeOurOverlay(Path.Combine(paths.BinDir, "version.dll"))
                         || OverlayInstaller.LooksLikeOurOverlay(Path.Combine(paths.BinMtDir, "version.dll"))
                         || File.Exists(Path.Combine(paths.ScriptsDir, "hmd_overlay_feed.lua"));
            return deployed ? "NO LEDGER -- files on disk but no install record" : "nothing deployed";
        }
        catch (Exception ex) { return "unreadable (" + ex.Message + ")"; }
    }

    /// <summary>
    /// One tally of feed-core boot sessions versus clean exits, over the last
    /// 8000 lines of the feed log. Null when there is no log or it cannot be read.
    /// </summary>
    public static FeedSessionTally? TallyFeedSessions(string feedLogPath)
    {
        try
        {
            if (!File.Exists(feedLogPath)) return null;

            // The live log is written continuously by the feed core. Copy it
            // first rather than contending with it on the handle.
            string copy = Path.GetTempFileName();
            int starts = 0, stops = 0;
            try
            {
                // The share flags let the feed core keep writing, or even delete the log, while
                // the copy runs.
                using (var src = new FileStream(feedLogPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                using (var dst = File.Create(copy))
                    src.CopyTo(dst);

                // Only the last 8000 lines of the copy count, so older sessions drop out of the
                // rate.
                foreach (string line in File.ReadLines(copy).TakeLast(8000))
                {
                    // "start:" must begin the line exactly; "stop" must be the whole line once
                    // trimmed.
                    if (line.StartsWith("start:", StringComparison.Ordinal)) starts++;
                    else if (line.Trim() == "stop") stops++;
                }
            }
            finally { try { File.Delete(copy); } catch { } }

            // Stops beyond starts, e.g. a start cut off by the 8000-line window, are capped. 10
            // starts and 7 stops give 10/7/3; 3 starts and 5 stops give 3/3/0.
            int clean = Math.Min(stops, starts);
            return new FeedSessionTally(starts, clean, starts - clean);
        }
        catch (Exception ex)
        {
            Log.Warn("diagnostics: could not tally feed sessions: " + ex.Message);
            return null;
        }
    }

    // --------------------------------------------------------- bundle helpers

    private static void AddText(ZipArchive zip, string name, string content)
    {
        var entry = zip.CreateEntry(name);
        using var s = entry.Open();
        // Encoding.UTF8 writes a byte-order mark at the start of each text entry.
        using var w = new StreamWriter(s, Encoding.UTF8);
        w.Write(content);
    }

    private static void AddFileIfPresent(ZipArchive zip, string path, string name)
    {
        try
        {
            // A failure is logged and the bundle goes on without that entry.
            if (File.Exists(path)) zip.CreateEntryFromFile(path, name);
        }
        catch (Exception ex) { Log.Warn($"diagnostics: could not add {path}: {ex.Message}"); }
    }

    /// <summary>
    /// A compatibility audit a non-author can run and paste: which files DCS
    /// fails integrity checks on, ours versus those of other mods.
    /// </summary>
    private static string DescribeIntegrity(DcsPaths paths)
    {
        try
        {
            string log = Path.Combine(paths.LogsDir, "dcs.log");
            if (!File.Exists(log)) return "integrity check: no dcs.log to read";

            int quadetix = 0;
            var others = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            using (var fs = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var sr = new StreamReader(fs))
            {
                for (string? line; (line = sr.ReadLine()) != null;)
                {
                    int idx = line.IndexOf("IC fail:", StringComparison.OrdinalIgnoreCase);
                    if (idx < 0) continue;
                    // Everything after the marker, trimmed, is taken as the flagged file path.
                    string rest = line[(idx + "IC fail:".Length)..].Trim();
                    // QUADETIX is our own name; the cockpit build tripped the
                    // integrity check under its module names, so the legacy
                    // targets count as ours too. Matched against the flagged
                    // file, not the whole line.
                    if (rest.Contains("quadetix", StringComparison.OrdinalIgnoreCase)
                        || rest.Contains("norlatro", StringComparison.OrdinalIgnoreCase)
                        || IsLegacyVendorTarget(paths, rest))
                    { quadetix++; continue; }
                    // Group by the first two path segments so one mod cannot
                    // dominate the list with its many small files.
                    string[] seg = rest.Split('/', '\\');
                    // Grouping key example: "a/b/c.lua" becomes "a/b"; a path with one segment is
                    // its own key.
                    string key = seg.Length >= 2 ? seg[0] + "/" + seg[1] : rest;
                    others[key] = others.TryGetValue(key, out int c) ? c + 1 : 1;
                }
            }

            var sb = new StringBuilder();
            sb.AppendLine(quadetix == 0
                ? "integrity check: no QUADETIX file was flagged this session  <-- what we want"
                : $"integrity check: {quadetix} QUADETIX FILE(S) FLAGGED  <-- REGRESSION, tell the author");
            if (others.Count == 0)
            {
                sb.AppendLine("  no other mod flagged either -- this client is IC-clean");
            }
            else
            {
                sb.AppendLine("  flagged by OTHER mods (not us, but they do red-shield this client):");
                // Only the six largest groups, highest count first.
                foreach (var kv in others.OrderByDescending(k => k.Value).Take(6))
                    sb.AppendLine($"    {kv.Value,5}  {kv.Key}");
            }
            // The trailing newline is trimmed because the caller's AppendLine adds one.
            return sb.ToString().TrimEnd();
        }
        catch (Exception ex) { return "integrity check: unreadable (" + ex.Message + ")"; }
    }

    private static void AddTail(ZipArchive zip, string path, string name, int lines)
    {
        try
        {
            if (!File.Exists(path)) return;
            string[] all;
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
            using (var sr = new StreamReader(fs))
                all = sr.ReadToEnd().Split('\n');

            // A 5000-line file with lines = 4000 keeps elements 1000 to 4999.
            string[] tail = all.Length <= lines ? all : all.Skip(all.Length - lines).ToArray();
            AddText(zip, name, string.Join("\n", tail));
        }
        catch (Exception ex) { Log.Warn($"diagnostics: could not add {path}: {ex.Message}"); }
    }
}

/*
 * Finds and removes what an older in-cockpit form of the mod left inside the aircraft module
 * folder: a scripts folder, plus QUADETIX edits in device_init.lua and the default keybind
 * profile. Survey only classifies the state and never writes. Remove runs its own Survey and acts
 * only on Removable, copying each item into the quarantine folder before rewriting or deleting it.
 * Recover is shared by both, so a file judged strippable in the survey is stripped the same way
 * when removed. The scripts folder goes last, and only if device_init.lua was cleaned or needed
 * nothing, since that file loads it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
namespace QUADETIX.Core {
  public static class LegacyCockpitCleanup {
    private const string OvgmeBanner = "F-14B(U) QUADETIX Mod";
    public static string ScriptsDir(DcsPaths paths) =>
      Path.Combine(paths.F14BuCockpit, @"Scripts\QUADETIX");
    public static string DeviceInit(DcsPaths paths) =>
      Path.Combine(paths.F14BuCockpit, "device_init.lua");
    public static string KeybindProfile(DcsPaths paths) =>
      Path.Combine(paths.InstallDir, @"Mods\aircraft\F14BU\Input\F-14BU-Pilot\keyboard\default.lua");
    /// <summary>
    /// Labels are short display forms, and the third abbreviates the profile's middle folders. The
    /// paths are the same ones Survey and Remove inspect.
    /// </summary>
    public static IEnumerable<(string label, string path)> Targets(DcsPaths paths) {
      yield return (@"F14BU\Cockpit\Scripts\QUADETIX", ScriptsDir(paths));
      yield return (@"F14BU\Cockpit\device_init.lua", DeviceInit(paths));
      yield return (@"F14BU\Input\...\default.lua", KeybindProfile(paths));
    }
    /// <summary>
    /// A single file whose QUADETIX content cannot be stripped exactly turns the whole result into
    /// Refused, even if other items are removable. Any exception reports Clean, so a failed survey
    /// never leads to writes.
    /// </summary>
    public static LegacyCockpitFinding Survey(DcsPaths paths) {
      try {
        var removable = new List<string>();
        var refusals = new List<string>();
        // The folder counts as removable whenever it exists, whatever it holds; only the two files
        // are checked for QUADETIX text.
        if (Directory.Exists(ScriptsDir(paths))) removable.Add(ScriptsDir(paths));
        (string key, string path)[] files = {
          ("device_init", DeviceInit(paths)),
          ("keybinds", KeybindProfile(paths))
        };
        foreach (var f in files) {
          if (!File.Exists(f.path)) continue;
          string content = SafeRead(f.path);
          // Files without the marker are skipped entirely, so they appear in neither list.
          if (!content.Contains("QUADETIX", StringComparison.OrdinalIgnoreCase)) continue;
          // Recover is run here only to test that an exact strip exists; its text is discarded and
          // recomputed in Remove.
          if (Recover(content, f.key) != null) removable.Add(f.path);
          else refusals.Add(f.path);
        }
        // The Refused finding lists removable items first, then refusals, so everything is
        // reported though nothing gets written.
        if (refusals.Count > 0)
          return new LegacyCockpitFinding(LegacyCockpitState.Refused, removable.Concat(refusals).ToArray(),
            "There is QUADETIX content in a Heatblur file that this installer cannot take back exactly:\n\n" +
            "    " + string.Join("\n    ", refusals) + "\n\n" +
            "An early build of this mod, and the OVGME bundle before it, edited those files. Removing an edit we " +
            "cannot see the end of could delete another mod's lines with it, so nothing here will be rewritten.\n\n" +
            "Two things can undo it properly: disable the QUADETIX entry in OVGME if that is how it got there, or run " +
            "a repair from the Eagle Dynamics updater, which puts Heatblur's files back exactly as shipped.");
        // Nothing found anywhere, including a missing module folder, is Clean.
        if (removable.Count == 0) return LegacyCockpitFinding.Clean;
        return new LegacyCockpitFinding(LegacyCockpitState.Removable, removable,
          "Files from the old in-cockpit version of this mod are still inside the F-14B(U) module folder:\n\n" +
          "    " + string.Join("\n    ", removable) + "\n\n" +
          "This installer does not put anything there any more. These can be removed, and a copy of everything is " +
          "kept first. If DCS still red-shields you afterwards, run a repair from the Eagle Dynamics updater -- " +
          "only that restores their files byte for byte, which is what the integrity check compares against.");
      } catch (Exception e) { Log.Warn("legacy cockpit survey failed: " + e.Message); return LegacyCockpitFinding.Clean; }
    }
    /// <summary>
    /// Returns the content with the known blocks stripped, or null when any QUADETIX text survives
    /// stripping. Null is also returned when the original carries the OVGME banner, even if
    /// stripping removed it.
    /// </summary>
    private static string Recover(string content, string key) {
      // The generic block strip runs for both files, but only the keybind profile also gets the
      // begin/end marker strip. Any other leftover QUADETIX text makes the next check return null.
      string s = LuaMerge.StripBlock(content);
      if (key == "keybinds") s = LegacyMerge.Strip(s, "keybinds");
      if (s.Contains("QUADETIX", StringComparison.OrdinalIgnoreCase)) return null;
      if (content.Contains(OvgmeBanner, StringComparison.Ordinal)) return null;
      return s;
    }
    public static int Remove(DcsPaths paths, string quarantineDir, StringBuilder report) {
      // Because Remove surveys for itself, it writes only when the state at this moment is
      // Removable. A survey exception yields Clean, so this returns 0 untouched.
      LegacyCockpitFinding f = Survey(paths);
      if (f.State != LegacyCockpitState.Removable) {
        if (f.State == LegacyCockpitState.Refused) {
          report.AppendLine(@"    F-14B(U) module folder  LEFT ALONE -- see the note below");
          Log.Warn("legacy cockpit content present but not boundable; refused to write");
        }
        // Clean returns 0 without a report line, while Refused adds one line and a warning.
        return 0;
      }
      int done = 0;
      // Starts true so that a missing device_init.lua, or one without QUADETIX text, still lets
      // the scripts folder be deleted.
      bool deviceInitFixed = true;
      (string key, string path, string label)[] files = {
        ("device_init", DeviceInit(paths), @"F14BU\Cockpit\device_init.lua"),
        ("keybinds",    KeybindProfile(paths), @"F14BU\Input\F-14BU-Pilot\keyboard\default.lua")
      };
      foreach (var fl in files) {
        if (!File.Exists(fl.path)) continue;
        string content;
        // Unlike the survey's read, a failed read here is not taken as "no QUADETIX content".
        try { content = File.ReadAllText(fl.path); }
        catch (Exception e) {
          if (fl.key == "device_init") deviceInitFixed = false;
          report.AppendLine($"    {fl.label}  COULD NOT READ: {e.Message}"); continue;
        }
        if (!content.Contains("QUADETIX", StringComparison.OrdinalIgnoreCase)) continue;
        // Recover is repeated on freshly read content, so a file changed since the survey is
        // checked again before any write.
        string clean = Recover(content, fl.key);
        if (clean == null) {
          if (fl.key == "device_init") deviceInitFixed = false;
          report.AppendLine($"    {fl.label}  LEFT ALONE (unrecognised QUADETIX edit)");
          continue;
        }
        try {
          // The copy comes first; if it throws, the rewrite is skipped and the file stays as it
          // was. A repeat into the same quarantine folder overwrites the earlier copy.
          Keep(fl.path, quarantineDir, Path.GetFileName(fl.path));
          LuaMerge.WriteLua(fl.path, clean);
          report.AppendLine($"    {fl.label}  our lines removed, everything else kept");
          // done counts rewritten files plus the removed folder, so it ranges from 0 to 3.
          Log.Info("legacy cleanup: recovered " + fl.path); done++;
        } catch (Exception e) {
          if (fl.key == "device_init") deviceInitFixed = false;
          report.AppendLine($"    {fl.label}  COULD NOT CHANGE: {e.Message}"); Log.Error("legacy cleanup could not rewrite " + fl.path, e);
        }
      }
      string dir = ScriptsDir(paths);
      if (Directory.Exists(dir)) {
        // If device_init.lua could not be read, was left alone or failed to write, the folder
        // stays, because device_init.lua still loads it.
        if (!deviceInitFixed) {
          report.AppendLine($@"    F14BU\Cockpit\Scripts\QUADETIX  kept -- device_init.lua still loads it, and removing it would break the cockpit");
          return done;
        }
        try {
          // Every file is copied under its path relative to the folder before the recursive
          // delete. A copy failure throws before Delete runs.
          foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
            Keep(file, quarantineDir, Path.GetRelativePath(dir, file));
          Directory.Delete(dir, true);
          report.AppendLine($@"    F14BU\Cockpit\Scripts\QUADETIX  removed (kept a copy)");
          Log.Info("legacy cleanup: removed " + dir); done++;
        } catch (Exception e) {
          report.AppendLine($@"    F14BU\Cockpit\Scripts\QUADETIX  COULD NOT REMOVE: {e.Message}"); Log.Error("legacy cleanup could not remove " + dir, e);
        }
      }
      return done;
    }
    private static void Keep(string file, string quarantineDir, string relative) {
      // CreateDirectory builds any nested folders a relative path such as sub\file.lua needs, and
      // Copy overwrites an existing copy.
      string dest = Path.Combine(quarantineDir, "legacy-cockpit", relative);
      Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
      File.Copy(file, dest, true);
    }
    /// <summary>
    /// Any read failure yields "", which callers treat as having no QUADETIX content.
    /// </summary>
    private static string SafeRead(string path) { try { return File.ReadAllText(path); } catch { return ""; } }
  }
}

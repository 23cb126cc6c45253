using System.Linq;
using System.Text.Json;
using Microsoft.Win32;

namespace QUADETIX.Core;

/// <summary>
/// Why a stream-capture plugin (OBS mirror, Eido) shows no symbology even though the helmet
/// renders fine, and how to fix it. Decide is pure logic over a layer list, so every shape of the
/// chain can be checked without a DCS install; Read, Apply and Restore do the registry work.
///
/// ORDER IS EVERYTHING. The OpenXR loader runs the implicit layers as a chain: each next-layer's
/// xrCreateApiLayerInstance runs inside the previous one, and a layer's xrEndFrame is handed the
/// composition layers of the layers BELOW it. A capture layer sitting mid-chain records only what
/// the layers above it drew -- the app, and any layer later in the chain (our helmet included) get
/// missing. A capture layer sitting LAST draws after every other layer has composited and so
/// records all of it, helmet included.
///
/// The injected-helmet path wanted the opposite (under OpenKneeboard), so OUR manifest is never
/// reordered: only the capture layer moves, and only to the very end.
/// </summary>
public static class XrLayerOrder
{
    public enum Verdict
    {
        /// <summary>No enabled capture layer is registered anywhere -- nothing in this machine records
        /// the headset, so there is nothing to fix.</summary>
        NoCaptureLayer,

        /// <summary>The capture layer is registered but our helmet layer is not: the helmet is not
        /// in this chain at all (VR off, or the helmet plugin is not installed).</summary>
        HelmetNotRegistered,

        /// <summary>Capture layer is already the last implicit layer, after our helmet layer: every
        /// other layer has composited before it runs, so the stream records the helmet.</summary>
        CaptureLast,

        /// <summary>Capture layer is registered ahead of other layers and so records
        /// nothing they drew -- the helmet symbology is missing from the capture.</summary>
        NeedsReorder
    }

    /// <summary>One implicit-layer registry value: its hive, the manifest path, and its disable value
    /// (0 = enabled).</summary>
    public sealed record LayerValue(string Hive, string ValueName, int Data)
    {
        /// <summary>Friendly name for the verdict line: the manifest file name without .json.</summary>
        public string Label => Path.GetFileNameWithoutExtension(ValueName);

        /// <summary>
        /// Any nonzero data marks the layer disabled.
        /// </summary>
        public bool Enabled => Data == 0;
    }

    /// <summary>What to write. Remove lists the values to delete (our entries, the capture layer and
    /// its duplicates), Write the entries to SET afterwards; both are empty unless a reorder is needed.</summary>
    public sealed record Plan(
        Verdict Result,
        string? CaptureLabel,
        IReadOnlyList<LayerValue> Remove,
        IReadOnlyList<LayerValue> Write,
        int CaptureDuplicates = 0)
    {
        /// <summary>True when Apply will change something: a reorder with values to write.</summary>
        public bool Actionable => Result == Verdict.NeedsReorder && Write.Count > 0;

        /// <summary>
        /// True when any value to delete or to set lives in HKLM, not only the ones written.
        /// </summary>
        public bool NeedsElevation =>
            Remove.Concat(Write).Any(v => v.Hive == Hklm);
    }

    /// <summary>The two implicit-layer hives, in the order the loader reads them.</summary>
    public const string Hklm = "HKLM";
    public const string Hkcu = "HKCU";

    /// <summary>Capture layers this installer knows how to move. OBS's mirror is the one in the
    /// report; Eido's Stream-Layer publishes an OBS source too.</summary>
    private static readonly string[] KnownCapture = ["obsmirror"];

    /// <summary>Whether a registered layer is a stream-capture layer rather than part of the
    /// composition: matched by manifest file name, case-insensitive, so re-versioned plugins
    /// (obsMirrorLayer-0.2.json) still count.</summary>
    public static bool IsCaptureLayer(string valueName) =>
        KnownCapture.Any(k => Path.GetFileName(valueName).ToLowerInvariant().Contains(k, StringComparison.Ordinal));

    /// <summary>Our own manifest's file name (matched in both hives, since a HKCU copy of
    /// ourselves is as much a helmet-chain member as the HKLM one).</summary>
    private static string OurManifestFile => Path.GetFileName(XrLayerInstaller.ManifestPath);

    /// <summary>
    /// Compares file names only, so our manifest registered from any folder counts as ours.
    /// </summary>
    internal static bool IsOurs(LayerValue v) =>
        string.Equals(Path.GetFileName(v.ValueName), OurManifestFile, StringComparison.OrdinalIgnoreCase);

    /// <summary>The whole decision: given both hives' ordered layers, what the capture situation is
    /// and what to write. Pure text-matching on the manifest paths: a capture plugin under a file
    /// name not in the known list is reported as no capture layer rather than guessed at.</summary>
    public static Plan Decide(
        IReadOnlyList<LayerValue> hklm,
        IReadOnlyList<LayerValue> hkcu,
        string ourManifestPath)
    {
        var none = Array.Empty<LayerValue>();

        // Loader read order: HKLM first, then HKCU (loader.c). The first enabled capture layer is
        // the one we move.
        var all = hklm.Concat(hkcu).ToList();
        // Only an enabled copy is chosen, so a capture layer that is registered but disabled gives
        // NoCaptureLayer.
        var capture = all.FirstOrDefault(v => IsCaptureLayer(v.ValueName) && v.Enabled);

        if (capture == null)
            return new Plan(Verdict.NoCaptureLayer, null, none, none);

        var ours = all.Where(IsOurs).ToList();
        if (ours.Count == 0)
            return new Plan(Verdict.HelmetNotRegistered, capture.Label, none, none);

        // Duplicate registrations of the SAME capture layer (mirror installed into both hives) are
        // not ordering: whichever one shoots early still loses the helmet as long as ANY enabled
        // shooter exists before our layer. Keep one copy, at the end; a disabled copy is only
        // dead weight, left alone.
        var dupes = all.Where(v => IsCaptureLayer(v.ValueName) && v.Enabled && v != capture).ToList();

        // ours is in loader order, so ours[0] is the earliest copy, and a later HKCU copy of ours
        // does not change this check.
        var firstOurIndex = all.IndexOf(ours[0]);
        var captureIndex = all.IndexOf(capture);
        // Our own manifest registered twice (an HKLM leftover plus an HKCU copy) is collapsed to one
        // copy by the reorder as well.
        // Capture already sits last and our layer already runs before it: nothing to do.
        bool healthy = captureIndex == all.Count - 1 && firstOurIndex < captureIndex
            && dupes.Count == 0 && ours.Count == 1;
        // The indexes count disabled entries too, so a disabled layer after the capture layer
        // still gives NeedsReorder. Example: [HKLM ours, HKCU other, HKCU obsmirror] puts capture
        // at 2 == Count - 1 and ours at 0, so the result is CaptureLast.
        if (healthy)
            return new Plan(Verdict.CaptureLast, capture.Label, none, none);

        // Where does the capture layer go? If HKCU (read last) holds any other layer, into HKCU so
        // it ends up after them; otherwise it stays in its own hive.
        var otherLayers = hkcu.Any(v => v != capture && !dupes.Contains(v) && !IsOurs(v));
        // Example: if the capture layer is in HKLM and HKCU holds an unrelated layer, the capture
        // layer moves to HKCU. If HKCU holds only ours, the capture layer or its duplicates, it
        // stays in HKLM.
        var captureHive = otherLayers ? Hkcu : capture.Hive;

        // Our entry: into HKLM when the capture layer goes there (HKLM is read first, so ours still
        // runs ahead of it); otherwise into the hive of our first registration.
        var ourHive = captureHive == Hklm ? Hklm : ours[0].Hive == Hklm ? Hklm : Hkcu;

        // Every copy of ours goes, from both hives, so after the write set exactly one remains.
        var remove = new List<LayerValue>();
        remove.AddRange(ours);
        remove.Add(capture);
        remove.AddRange(dupes);

        // Our entry is set before the capture layer. The capture entry keeps its value name and
        // Data, and only its hive may change. Our entry takes the current manifest path, so a copy
        // registered from another folder is replaced by this one.
        var write = new List<LayerValue>
        {
            new(ourHive, ourManifestPath, 0),
            capture with { Hive = captureHive }
        };

        return new Plan(Verdict.NeedsReorder, capture.Label, remove, write, dupes.Count);
    }

    /// <summary>
    /// HKLM is opened in the 64-bit view so that a 32-bit process reads the same key as a 64-bit
    /// loader.
    /// </summary>
    private static RegistryKey? Root(string hive) => hive == Hklm
        ? RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
        : Registry.CurrentUser;

    /// <summary>Ordered implicit layers in one hive ("name" = 0, in the order OpenXR reads them).</summary>
    public static IReadOnlyList<LayerValue> Read(string hive)
    {
        var list = new List<LayerValue>();
        try
        {
            using var root = Root(hive);
            using var key = root!.OpenSubKey(XrLayerInstaller.ImplicitKey);
            if (key == null)
                return list;
            foreach (var name in key.GetValueNames())
                list.Add(new LayerValue(hive, name, key.GetValue(name) is int data ? data : 0));
        }
        catch (Exception ex)
        {
            // An unreadable hive is "no evidence", not a finding
            Log.Warn($"could not read the {hive} implicit-layer list: {ex.Message}");
        }
        return list;
    }

    /// <summary>Read both hives and decide.</summary>
    public static Plan Assess() => Decide(Read(Hklm), Read(Hkcu), XrLayerInstaller.ManifestPath);

    /// <summary>Where the pre-change order is saved. One file, written once and deleted by Restore.</summary>
    public static string BackupPath => Path.Combine(Log.LogDir, "xrlayer-order-backup.json");

    public static bool HasBackup => File.Exists(BackupPath);

    private sealed record Snapshot(List<LayerValue> Hklm, List<LayerValue> Hkcu, string TakenUtc);

    private static void WriteBackup()
    {
        // Never overwrite a backup that already exists. Repair is run repeatedly (every click of
        // the repair button re-enters Apply), and the first write holds the TRUE original order --
        // if a second run overwrote it with our own repaired order, Undo would faithfully restore
        // nothing.
        if (HasBackup)
        {
            Log.Info("xr layer order: keeping the existing backup");
            return;
        }
        var snap = new Snapshot(Read(Hklm).ToList(), Read(Hkcu).ToList(),
            DateTime.UtcNow.ToString("u"));
        // The log directory may not exist yet on a first run.
        Directory.CreateDirectory(Path.GetDirectoryName(BackupPath)!);
        File.WriteAllText(BackupPath, JsonSerializer.Serialize(snap,
            new JsonSerializerOptions { WriteIndented = true }));
        Log.Info($"xr layer order: backup written to {BackupPath}");
    }

    /// <summary>Write a plan: back the current values up, delete the remove set, set the write set.
    /// Needs NO elevation in the common case (both it and ours live in HKCU); the HKLM path reports
    /// elevation honestly instead of failing raw.</summary>
    public static InstallResult Apply(Plan plan)
    {
        // A plan that is not actionable is reported as success, with nothing written and no backup
        // taken.
        if (!plan.Actionable)
            return new InstallResult(true,
                "Nothing to change: the helmet is already added before the capture layer takes its picture.");
        // This is checked before WriteBackup, so a refused run leaves no backup behind.
        if (plan.NeedsElevation && !OverlayInstaller.IsElevated)
            return new InstallResult(false,
                "This changes a machine-wide setting, so it needs administrator.\n\n" +
                "Right-click the HMD app and Run as administrator, then try again.");
        try
        {
            // Snapshot BOTH hives first: Undo rewrites exactly these values, so a
            // missing HKCU half would make Undo a lie after a clean (non-elevated) repair.
            WriteBackup();

            // Write everything, then re-read the chain: if something throws halfway or the result
            // still reads wrong, the backup is what rescues it.
            var hives = plan.Remove.Concat(plan.Write).Select(v => v.Hive).Distinct();
            var keys = new Dictionary<string, RegistryKey>();
            try
            {
                foreach (var hive in hives)
                {
                    // CreateSubKey opens the key writable and creates it when a hive has none yet.
                    var k = Root(hive)!.CreateSubKey(XrLayerInstaller.ImplicitKey, true)
                            ?? throw new InvalidOperationException($"{hive} implicit-layer key unavailable");
                    keys[hive] = k;
                }
                // Deletes must run before sets, because the write set reuses the capture layer's
                // value name and ours. Setting first and deleting after would erase the values
                // just placed. throwOnMissingValue is off, so a name listed twice or already gone
                // does not abort halfway.
                foreach (var v in plan.Remove)
                {
                    keys[v.Hive].DeleteValue(v.ValueName, throwOnMissingValue: false);
                    Log.Info($"xr layer order: lifted {v.Hive} {v.Label}");
                }
                foreach (var v in plan.Write)
                {
                    keys[v.Hive].SetValue(v.ValueName, v.Data, RegistryValueKind.DWord);
                    Log.Info($"xr layer order: placed {v.Hive} {v.Label}");
                }
            }
            finally { foreach (var k in keys.Values) k.Dispose(); }
            // Success is judged by re-reading both hives, not by the writes completing. On a
            // mismatch the backup stays on disk for Undo.
            if (Assess().Result != Verdict.CaptureLast)
                return new InstallResult(false,
                    "The reorder was written but the chain still reads wrong. Nothing has been lost -- " +
                    "Undo Stream Capture Order puts it back exactly as it was.\n\n" +
                    "Please send a diagnostics bundle.");
            Log.Info($"xr layer order: {plan.CaptureLabel} now runs last in the chain");
            return new InstallResult(true,
                $"Done: {plan.CaptureLabel} now runs LAST, so it records the helmet and anything else your other mods draw.\n\n" +
                $"Restart DCS and OBS.\n\n" +
                $"If the symbology still does not appear, set the OBS source's Eye Capture to Left: that plugin composites a quad " +
                $"with one eye's transform, so it is exact in the left eye and offset in the right.");
        }
        catch (UnauthorizedAccessException)
        {
            return new InstallResult(false,
                "Windows refused the change. Run the HMD app as administrator and try again.");
        }
        catch (Exception ex)
        {
            Log.Error("xr layer order: repair failed", ex);
            return new InstallResult(false, $"Could not reorder the layers: {ex.Message}");
        }
    }

    /// <summary>True when there is a saved order and restoring needs HKLM. Judged on the backup as
    /// well as the current chain, so a saved order naming an HKLM layer is not restored without
    /// elevation.</summary>
    public static bool RestoreNeedsElevation
    {
        get
        {
            if (!HasBackup) return false;
            try
            {
                var text = File.ReadAllText(BackupPath);
                var snap = JsonSerializer.Deserialize<Snapshot>(text);
                // Restore clears every value in HKLM. It therefore needs elevation whenever HKLM
                // holds anything now, even if the saved HKLM list is empty.
                return (snap?.Hklm.Count ?? 0) > 0 || Read(Hklm).Count > 0;
            }
            catch { /* unreadable backup: the caller must not SKIP elevation on it */ return true; }
        }
    }

    public static InstallResult Restore()
    {
        if (!HasBackup)
            return new InstallResult(false, "There is no saved layer order to restore.");
        Snapshot? snap;
        try
        {
            var text = File.ReadAllText(BackupPath);
            snap = JsonSerializer.Deserialize<Snapshot>(text);
        }
        catch (Exception ex)
        {
            return new InstallResult(false, $"The saved layer order is unreadable: {ex.Message}");
        }
        if (snap == null)
            return new InstallResult(false, "The saved layer order is empty.");
        // Same rule as RestoreNeedsElevation: an empty saved HKLM list still means deleting
        // whatever HKLM holds now.
        var needsElevation = snap.Hklm.Count > 0 || Read(Hklm).Count > 0;
        if (needsElevation && !OverlayInstaller.IsElevated)
            return new InstallResult(false,
                "Restoring the layer order needs administrator.\n\nRight-click the HMD app and Run as administrator.");
        try
        {
            // Restore both hives: a reorder plan may have touched either of them.
            foreach (var (hive, layers) in new[] { (Hklm, snap.Hklm), (Hkcu, snap.Hkcu) })
            {
                using var root = Root(hive);
                using var key = root!.CreateSubKey(XrLayerInstaller.ImplicitKey, true);
                if (key == null) continue;
                // Every value in the key is deleted, including layers registered after the backup
                // was taken, so each hive ends up holding exactly the saved list and nothing else.
                foreach (var name in key.GetValueNames())
                    key.DeleteValue(name, throwOnMissingValue: false);
                foreach (var v in layers)
                    key.SetValue(v.ValueName, v.Data, RegistryValueKind.DWord);
            }
            // The backup is deleted only after both hives were rewritten. If either throws, it
            // stays, so Restore can be run again and Apply still will not overwrite it.
            File.Delete(BackupPath);
            Log.Info($"xr layer order: restored the chain from {snap.TakenUtc}");
            return new InstallResult(true, "The layer order is back exactly as it was. Restart DCS.");
        }
        catch (Exception ex)
        {
            Log.Error("xr layer order: restore failed", ex);
            return new InstallResult(false, $"Could not restore the layer order: {ex.Message}");
        }
    }

    /// <summary>One line from a live assessment, for the Repair & doctor view.</summary>
    public static string Describe()
    {
        var plan = Assess();
        return plan.Result switch
        {
            Verdict.NoCaptureLayer => "stream capture: no capture layer registered",
            Verdict.HelmetNotRegistered =>
                $"stream capture: {plan.CaptureLabel} is registered, the helmet layer is not -- VR is off or not installed",
            Verdict.CaptureLast =>
                $"stream capture: OK -- {plan.CaptureLabel} runs last, so it records everything drawn " +
                $"(OBS source Eye Capture = Left)",
            _ =>
                $"stream capture: *** {plan.CaptureLabel} SHOOTS TOO EARLY. Layers run after it, and whatever they draw " +
                $"is missing from an OpenXR capture, the helmet included. Fix: tray icon -> Setup & Repair -> " +
                $"Stream Capture (OBS)..."
        };
    }
}

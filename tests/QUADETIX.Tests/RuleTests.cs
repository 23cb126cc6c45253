/*
 * Unit tests for the rule-level helpers, each run inside the per-test folders that Sandbox sets
 * up: Lua block merging, OpenXR layer-order decisions, legacy cockpit cleanup, file history,
 * mirror health parsing, feed-log tallies, interposer naming and backup baselines. Each test
 * builds its inputs directly, calls one helper, and checks either the returned value or the files
 * left on disk. The backup tests rely on the Sandbox constructor having already written
 * OtherModLine into Export.lua.
 */
using System.Globalization;
using System.Text;
using static QUADETIX.Core.XrLayerOrder;

namespace QUADETIX.Tests;

public class RuleTests : Sandbox
{
    [Fact]
    public void LuaMerge_StripUndoesAppendAndApplySettingKeepsTheLine()
    {
        const string original = "local a = 1\nother()\n";
        // Appending twice still leaves exactly one Begin marker, so a second AppendBlock replaces
        // the block instead of stacking another one, and stripping then gives back the input
        // unchanged.
        var merged = LuaMerge.AppendBlock(LuaMerge.AppendBlock(original, "x()\n"), "y()\n");
        Assert.Equal(1, merged.Split(new[] { LuaMerge.Begin }, StringSplitOptions.None).Length - 1);
        Assert.Equal(original, LuaMerge.StripBlock(merged));
        // Text written after the block survives stripping, and the expected output ends "a = 1"
        // with \r\n, matching the CRLF of the trailing line.
        Assert.Equal("a = 1\r\nlater()\r\n", LuaMerge.StripBlock(LuaMerge.AppendBlock("a = 1", "x()") + "later()\r\n"));

        const string lua = "cfg = {\n\t  DIAG = false, -- old note\n  TID_BIND=false\n}\n";
        // Only the value changes: the tab-and-space indentation and the comma stay, the old
        // comment is replaced by the tray's marker, and the unspaced TID_BIND line is left as is.
        Assert.Equal("cfg = {\n\t  DIAG = true,  -- set by the QUADETIX tray\n  TID_BIND=false\n}\n",
            LuaMerge.ApplySetting(lua, "DIAG", "true"));
        // Assert.Same checks reference identity, so a missing key must hand back the very same
        // string instance.
        Assert.Same(lua, LuaMerge.ApplySetting(lua, "MISSING", "1"));
    }

    /// <summary>
    /// Data defaults to 0; the with-expressions below derive variants with Data = 1 or with the
    /// other hive.
    /// </summary>
    private static LayerValue Layer(string hive, string name, int data = 0) => new(hive, name, data);

    [Fact]
    public void Decide_ReadsEachShapeOfTheChain()
    {
        const string ours = @"C:\app\XR_APILAYER_QUADETIX_hmd.json";
        var mirror = Layer(Hklm, @"C:\obs\obsmirror.json");
        var other = Layer(Hkcu, @"C:\kb\OpenKneeboard.json");
        var none = Array.Empty<LayerValue>();

        // A mirror with Data = 1 counts as no capture layer; a mirror with nothing of ours gives
        // HelmetNotRegistered; ours, then another layer, then the mirror, all in HKCU, is
        // CaptureLast.
        Assert.Equal(Verdict.NoCaptureLayer, Decide(new[] { mirror with { Data = 1 } }, new[] { Layer(Hkcu, ours) }, ours).Result);
        Assert.Equal(Verdict.HelmetNotRegistered, Decide(new[] { mirror }, none, ours).Result);
        Assert.Equal(Verdict.CaptureLast, Decide(none, new[] { Layer(Hkcu, ours), other, mirror with { Hive = Hkcu } }, ours).Result);

        // Our entry points at an old path: the plan writes our current manifest and then the
        // mirror, both into HKCU, leaves the other layer out of Write, and still reports that
        // elevation is needed.
        var toHkcu = Decide(new[] { mirror }, new[] { Layer(Hkcu, @"D:\old\XR_APILAYER_QUADETIX_hmd.json"), other }, ours);
        Assert.True(toHkcu.Actionable);
        Assert.True(toHkcu.NeedsElevation);
        Assert.Equal(new[] { Layer(Hkcu, ours), mirror with { Hive = Hkcu } }, toHkcu.Write);

        // Two capture manifests that differ by name and version count as one duplicate, and with
        // every value in HKCU the reorder needs no elevation.
        var dupes = Decide(none, new[] { Layer(Hkcu, ours), other, mirror with { Hive = Hkcu }, Layer(Hkcu, @"C:\obs2\obsMirrorLayer-0.2.json") }, ours);
        Assert.Equal(Verdict.NeedsReorder, dupes.Result);
        Assert.Equal(1, dupes.CaptureDuplicates);
        Assert.False(dupes.NeedsElevation);

        // With the mirror in HKLM and only our entry in HKCU, the plan writes both into HKLM, ours
        // first.
        var staysInHklm = Decide(new[] { mirror }, new[] { Layer(Hkcu, ours) }, ours);
        Assert.Equal(new[] { Layer(Hklm, ours), mirror }, staysInHklm.Write);
        Assert.True(staysInHklm.NeedsElevation);
    }

    [Fact]
    public void LegacyCockpit_RemovesWhatItCanBoundAndRefusesTheRest()
    {
        var deviceInit = LegacyCockpitCleanup.DeviceInit(Paths);
        // device_init gets stock text plus our merged block, and a marked script sits in the
        // scripts folder; both must be recognised as removable.
        Write(deviceInit, "stock()\n" + LuaMerge.AppendBlock("", "dofile('QUADETIX')"));
        Write(Path.Combine(LegacyCockpitCleanup.ScriptsDir(Paths), "hmd.lua"), "-- QUADETIX\n");
        Assert.Equal(LegacyCockpitState.Removable, LegacyCockpitCleanup.Survey(Paths).State);

        var report = new StringBuilder();
        // Remove reports 2 for the two items: the block is stripped from device_init and the
        // scripts folder is moved under quarantine\legacy-cockpit.
        Assert.Equal(2, LegacyCockpitCleanup.Remove(Paths, Path.Combine(Root, "quarantine"), report));
        Assert.Equal("stock()", File.ReadAllText(deviceInit).Trim());
        Assert.False(Directory.Exists(LegacyCockpitCleanup.ScriptsDir(Paths)));
        Assert.True(File.Exists(Path.Combine(Root, "quarantine", "legacy-cockpit", "hmd.lua")));

        // A QUADETIX mention outside the merge markers makes Survey refuse; Remove then returns 0
        // and leaves the hand edit in place.
        Write(deviceInit, "stock()\n-- QUADETIX hand edit\n");
        var refused = LegacyCockpitCleanup.Survey(Paths);
        Assert.Equal(LegacyCockpitState.Refused, refused.State);
        Assert.Equal(0, LegacyCockpitCleanup.Remove(Paths, Path.Combine(Root, "quarantine"), report));
        Assert.Contains("QUADETIX hand edit", File.ReadAllText(deviceInit));
    }

    [Fact]
    public void FileHistory_SkipsUnchangedContentAndKeepsThirty()
    {
        // Identical content kept twice gives one history entry; 35 distinct versions are then
        // capped at 30.
        FileHistory.Keep(ExportLua, "same");
        FileHistory.Keep(ExportLua, "same");
        Assert.Single(FileHistory.For("Export.lua"));

        for (int i = 0; i < 35; i++) FileHistory.Keep(ExportLua, "version " + i);
        Assert.Equal(30, FileHistory.For("Export.lua").Count);
    }

    [Fact]
    public void MirrorHealth_ReadsTheLastHeartbeatAndLeadsWithFaults()
    {
        // The sample mixes comma decimals ("60,0", "33,4") with dots ("90.0", "0.123"); the
        // expected 33.4 requires the gap to be read despite its comma.
        var report = MirrorHealth.Read(new[]
        {
            "Present patched on the FIRST swap chain",
            "present: 5400 frames in 60,0 s (90.0/s) -- ours avg 0.123 ms, longest gap between presents 33,4 ms",
            "UNPATCHED Present (hook (x) seen) -- off",
        });
        Assert.True(report.Patched);
        Assert.Equal(90.0, report.Fps);
        Assert.Equal(33.4, report.LongestGapMs);
        Assert.Equal("hook (x) seen", report.Unpatched);
        // Describe leads with the unpatch fault, and prints the rate as a whole number (90/s).
        var text = MirrorHealth.Describe(report);
        Assert.StartsWith("*** we UNPATCHED our own Present hook: hook (x) seen", text);
        Assert.Contains("DCS presented 90/s", text);
        // A log with no swap chain must describe the mirror as never patched, matched
        // case-insensitively.
        Assert.Contains("never patched", MirrorHealth.Describe(MirrorHealth.Read(new[] { "NOTHING in this process has created a swap chain" })), StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public void TallyFeedSessions_CountsStartsWithoutAStopAsDirty()
    {
        var log = Path.Combine(Root, "feed.log");
        // Three lines start with "start:" and two are "stop" (one padded, so lines are trimmed);
        // "noise start:" does not begin with the prefix and is ignored, giving (3, 2, 1).
        Write(log, "start: a\nstop\nstart: b\nstart: c\n  stop  \nnoise start:\n");
        Assert.Equal(new FeedSessionTally(3, 2, 1), Diagnostics.TallyFeedSessions(log));
        // Stops with no preceding start count for nothing, so the tally is all zeros.
        Write(log, "stop\nstop\n");
        Assert.Equal(new FeedSessionTally(0, 0, 0), Diagnostics.TallyFeedSessions(log));
        Assert.Null(Diagnostics.TallyFeedSessions(Path.Combine(Root, "missing.log")));
    }

    [Fact]
    public void InterposersLine_NamesAKnownBuildBySize()
    {
        var culture = CultureInfo.CurrentCulture;
        // Line formats the size with the current culture, so the test pins InvariantCulture for
        // "852,480" and restores the caller's culture in finally.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try
        {
            // Only the exact size 852480 earns the overlay-mod label; one byte more gives just the
            // path and the size.
            Assert.Equal(@"bin\dinput8.dll (852,480 bytes, another overlay mod)", Interposers.Line("bin", "dinput8.dll", 852480));
            Assert.Equal(@"bin\dinput8.dll (852,481 bytes)", Interposers.Line("bin", "dinput8.dll", 852481));
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public void Capture_RebanksAMergedFilesBaselineWhenItsStockContentChanged()
    {
        var ledger = new BackupSet();
        // The first capture banks Export.lua as the sandbox wrote it, holding only OtherModLine.
        var entry = ledger.Capture("overlay_export_chain", ExportLua, merged: true);
        File.WriteAllText(ExportLua, LuaMerge.AppendBlock(OtherModLine, "ours()"));
        // With our block appended, capturing again returns the same entry and the baseline still
        // equals OtherModLine.
        Assert.Same(entry, ledger.Capture("overlay_export_chain", ExportLua, merged: true));
        Assert.Equal(OtherModLine, File.ReadAllText(entry.BackupPath));

        // When the content outside our block changes, the next capture rewrites the same entry's
        // backup with the new stock text and OriginalSha follows its hash.
        var changed = "newMod()\n" + OtherModLine;
        File.WriteAllText(ExportLua, LuaMerge.AppendBlock(changed, "ours()"));
        ledger.Capture("overlay_export_chain", ExportLua, merged: true);
        Assert.Equal(changed, File.ReadAllText(entry.BackupPath));
        Assert.Equal(BackupSet.Sha256(entry.BackupPath), entry.OriginalSha);
    }

    [Fact]
    public void Capture_TakesAPreInstallerExportBlockOutOfTheBaseline()
    {
        // A block with the older F14BU export markers is also left out of the baseline, and the
        // trailing newline of OtherModLine goes with it.
        File.WriteAllText(ExportLua, OtherModLine + "--[[ F14BU_QUADETIX BEGIN EXPORT BLOCK ]]\nold()\n--[[ F14BU_QUADETIX END EXPORT BLOCK ]]\n");

        var entry = new BackupSet().Capture("overlay_export_chain", ExportLua, merged: true);

        Assert.Equal(OtherModLine.TrimEnd('\n'), File.ReadAllText(entry.BackupPath));

        // With lines on both sides, the old block is cut out and the surrounding lines keep their
        // newlines.
        File.WriteAllText(ExportLua, "a()\n--[[ F14BU_QUADETIX BEGIN EXPORT BLOCK ]]\nold()\n--[[ F14BU_QUADETIX END EXPORT BLOCK ]]\nlater()\n");
        Assert.Equal("a()\nlater()\n", File.ReadAllText(new BackupSet().Capture("overlay_export_chain", ExportLua, merged: true).BackupPath));
    }
}

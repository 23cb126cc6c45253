/*
 * Stages an earlier build's leftovers without a ledger: the foreign bin DLL moved to
 * version.dll.bak, payload DLLs in both bin folders, and the feed and hook. One test restores the
 * predecessor; the other adopts the files as absent, then uninstalls.
 */
namespace QUADETIX.Tests;

/// <summary>Fix Existing Files: our files on disk from an earlier build, with no ledger.</summary>
public class RepairTests : Sandbox
{
    public RepairTests()
    {
        using var zip = Payload.Open();
        var ours = Payload.ReadBytes(zip, "overlay/version.dll");
        File.Move(Path.Combine(Paths.BinDir, "version.dll"), Path.Combine(Paths.BinDir, "version.dll.bak"));
        File.WriteAllBytes(Path.Combine(Paths.BinDir, "version.dll"), ours);
        File.WriteAllBytes(Path.Combine(Paths.BinMtDir, "version.dll"), ours);
        Write(Feed, Payload.ReadText(zip, "overlay/hmd_overlay_feed.lua"));
        Write(Hook, Payload.ReadText(zip, "overlay/HMD_overlay_hook.lua"));
    }

    [Fact]
    public void RestorePredecessor_PutsTheBackupBackAndRemovesOurFiles()
    {
        // Install meets our files without a ledger and reports them as not its own.
        Assert.Contains("not by this installer", new OverlayInstaller(Paths, Config).Install().Message);
        var repair = new OverlayRepair(Paths, Config);
        var survey = repair.Survey();
        Assert.False(survey.HasLedger);
        Assert.True(survey.AnyPredecessor);
        // The .bak beside the bin DLL is found as that slot's predecessor.
        Assert.Equal(Path.Combine(Paths.BinDir, "version.dll.bak"), survey.Slots.Single(s => s.BinDir == Paths.BinDir).PredecessorPath);
        Assert.True(survey.FeedPresent && survey.HookPresent);

        // Puts the .bak back as version.dll, removes our files, and leaves Export.lua as the other
        // mod had it.
        var result = repair.Apply(RepairAction.RestorePredecessor);

        Assert.True(result.Ok, result.Message);
        Assert.Equal(ForeignDll, File.ReadAllBytes(Path.Combine(Paths.BinDir, "version.dll")));
        Assert.False(File.Exists(Path.Combine(Paths.BinDir, "version.dll.bak")));
        Assert.False(File.Exists(Path.Combine(Paths.BinMtDir, "version.dll")));
        Assert.False(File.Exists(Feed) || File.Exists(Hook));
        Assert.Equal(OtherModLine, File.ReadAllText(ExportLua));
    }

    [Fact]
    public void AdoptAsAbsent_StartsALedgerThatUninstallThenFollows()
    {
        var installer = new OverlayInstaller(Paths, Config);
        // Adopting records each found file as absent, so a later uninstall deletes it instead of
        // restoring anything.
        var result = new OverlayRepair(Paths, Config).Apply(RepairAction.AdoptAsAbsent);

        Assert.True(result.Ok, result.Message);
        // Four ledger entries are marked absent.
        Assert.Equal(4, BackupSet.Load()!.Entries.Count(e => e.WasAbsent));
        Assert.True(Config.Installed);

        Assert.True(installer.Uninstall().Ok);
        Assert.False(File.Exists(Path.Combine(Paths.BinDir, "version.dll")));
        Assert.False(File.Exists(Path.Combine(Paths.BinMtDir, "version.dll")));
        Assert.False(File.Exists(Feed) || File.Exists(Hook));
        // The .bak was never in the ledger, so uninstall leaves it.
        Assert.True(File.Exists(Path.Combine(Paths.BinDir, "version.dll.bak")));
    }
}

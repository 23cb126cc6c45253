/*
 * Install, uninstall, verify and settings tests against the Sandbox's game folders and its Feed,
 * Hook, ExportLua, OverlayCfg, ForeignDll and OtherModLine.
 */
namespace QUADETIX.Tests;

public class InstallTests : Sandbox
{
    /// <summary>
    /// Installs and fails the test with the installer's message if that goes wrong.
    /// </summary>
    private OverlayInstaller Installed()
    {
        var installer = new OverlayInstaller(Paths, Config);
        var result = installer.Install();
        Assert.True(result.Ok, result.Message);
        return installer;
    }

    [Fact]
    public void Install_LaysDownEveryPartAndVerifiesUpToDate()
    {
        var installer = new OverlayInstaller(Paths, Config);

        var result = installer.Install();

        Assert.True(result.Ok, result.Message);
        // The sandbox's bin folder starts with a foreign version.dll, so the install reports
        // backing it up.
        Assert.Contains(@"bin\version.dll (backed up", result.Message);
        foreach (var dll in new[] { Path.Combine(Paths.BinDir, "version.dll"), Path.Combine(Paths.BinMtDir, "version.dll") })
            Assert.True(OverlayInstaller.LooksLikeOurOverlay(dll));
        Assert.StartsWith("-- ===", File.ReadAllText(Feed));
        Assert.Contains("-- file  : HMD_overlay_hook.lua", File.ReadAllText(Hook));
        Assert.True(LuaMerge.HasBlock(File.ReadAllText(ExportLua)));
        Assert.Contains("enable=1", File.ReadAllLines(OverlayCfg));
        Assert.Equal(5, BackupSet.Load()!.Entries.Count);
        Assert.True(Config.Installed);
        Assert.Equal("DCS files: up to date.", installer.Verify().Message);
    }

    [Fact]
    public void Uninstall_PutsEveryFileBackAsItWas()
    {
        var installer = Installed();

        var result = installer.Uninstall();

        Assert.True(result.Ok, result.Message);
        // The foreign bytes come back; bin-mt had no version.dll before, so its copy is deleted.
        Assert.Equal(ForeignDll, File.ReadAllBytes(Path.Combine(Paths.BinDir, "version.dll")));
        Assert.False(File.Exists(Path.Combine(Paths.BinMtDir, "version.dll")));
        Assert.False(File.Exists(Feed));
        Assert.False(File.Exists(Hook));
        // Our block is cut from Export.lua, leaving the other mod's line exactly.
        Assert.Equal(OtherModLine, File.ReadAllText(ExportLua));
        Assert.Null(BackupSet.Load());
        Assert.False(Config.Installed);
    }

    [Fact]
    public void Uninstall_DeletesAnExportLuaThatHeldOnlyOurBlock()
    {
        // Without an Export.lua, install creates one holding only our block, and uninstall then
        // removes the file.
        File.Delete(ExportLua);
        var installer = Installed();

        Assert.True(installer.Uninstall().Ok);

        Assert.False(File.Exists(ExportLua));
    }

    [Fact]
    public void Verify_NamesAChangedFileAndALostChain()
    {
        var installer = Installed();
        // Two kinds of drift: a hand edit to a deployed file, and an Export.lua rewritten without
        // our block.
        File.AppendAllText(Feed, "\n-- edited by hand\n");
        File.WriteAllText(ExportLua, OtherModLine);

        var result = installer.Verify();

        Assert.False(result.Ok);
        Assert.Contains("changed since install: " + Feed, result.Message);
        Assert.Contains("feed no longer chained (likely a DCS update): " + ExportLua, result.Message);
    }

    [Fact]
    public void ApplySettings_ReachesOverlayCfgAndTheDeployedFeed()
    {
        var installer = Installed();
        Config.Diagnostics = true;
        Config.TidBindsHmd = true;
        Config.HmdEnabled = false;

        // Settings reach both the overlay config lines and the feed's locals.
        installer.ApplySettings();

        var cfg = File.ReadAllLines(OverlayCfg);
        Assert.Contains("diag=1", cfg);
        Assert.Contains("enable=0", cfg);
        var feed = File.ReadAllText(Feed);
        Assert.Contains("local DIAG = true  -- set by the QUADETIX tray", feed);
        Assert.Contains("local TID_BIND = true  -- set by the QUADETIX tray", feed);
        // The edits ApplySettings makes do not count as changes in Verify.
        Assert.True(installer.Verify().Ok);
    }
}

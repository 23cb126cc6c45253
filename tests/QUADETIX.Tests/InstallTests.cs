namespace QUADETIX.Tests;

public class InstallTests : Sandbox
{
    [Fact]
    public void Install_LaysDownEveryPartAndVerifiesUpToDate()
    {
        var installer = new OverlayInstaller(Paths, Config);

        var result = installer.Install();

        Assert.True(result.Ok, result.Message);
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
}

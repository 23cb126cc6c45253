/*
 * Gives every test a fresh temporary root and points the static home, app-install and Saved Games
 * overrides into it, then builds a DCS folder tree containing a foreign version.dll, a stock
 * device_init.lua and an Export.lua holding another mod's line. The constructor clears the
 * implicit-layer and toolkit registry keys before setup. Dispose clears them again, resets the
 * overrides to null and deletes the root. Because those overrides and registry keys are shared by
 * the whole process, the assembly attribute turns off parallel test runs.
 */
using Microsoft.Win32;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QUADETIX.Tests;

/// <summary>
/// Each test's own folders: the app's home, its install folder and a stand-in DCS World install
/// (another mod's version.dll in bin, another mod's line in Export.lua). The registry keys the
/// code under test writes are removed before and after.
/// </summary>
public abstract class Sandbox : IDisposable
{
    /// <summary>
    /// The constructor writes this into Export.lua, and the backup tests expect it back as the
    /// baseline.
    /// </summary>
    protected const string OtherModLine = "dofile(lfs.writedir()..[[Scripts\\OtherMod\\export.lua]])\n";
    protected static readonly byte[] ForeignDll = { 0x4D, 0x5A, 0x90, 0x00, 0x01, 0x02, 0x03, 0xFF };
    protected const string ToolkitKey = @"SOFTWARE\OpenXR_Toolkit\DCS World";

    /// <summary>
    /// A new GUID per instance gives each test its own folder under the temp path.
    /// </summary>
    protected readonly string Root = Path.Combine(Path.GetTempPath(), "quadetix-test-" + Guid.NewGuid().ToString("N"));
    protected readonly DcsPaths Paths;
    protected readonly AppConfig Config = new();

    protected Sandbox()
    {
        // These overrides are static, so they affect every caller in the process until Dispose
        // sets them back to null.
        Log.RootOverride = Path.Combine(Root, "home");
        AppInstall.RootOverride = Path.Combine(Root, "apps");
        DcsPaths.SavedGamesRootOverride = Path.Combine(Root, "Saved Games");
        ClearRegistry();
        Paths = new DcsPaths { InstallDir = Path.Combine(Root, "DCS World"), SavedGamesDir = Path.Combine(Root, "Saved Games", "DCS") };
        Directory.CreateDirectory(Paths.BinDir);
        Directory.CreateDirectory(Paths.BinMtDir);
        Directory.CreateDirectory(Path.Combine(Paths.InstallDir, "Mods"));
        Directory.CreateDirectory(Path.Combine(Paths.SavedGamesDir, "Config"));
        Write(Path.Combine(Paths.F14BuCockpit, "device_init.lua"), "-- stock device_init\n");
        Write(ExportLua, OtherModLine);
        File.WriteAllBytes(Path.Combine(Paths.BinDir, "version.dll"), ForeignDll);
    }

    protected string ExportLua => Path.Combine(Paths.ScriptsDir, "Export.lua");
    protected string Feed => Path.Combine(Paths.ScriptsDir, "hmd_overlay_feed.lua");
    protected string Hook => Path.Combine(Paths.HooksDir, "HMD_overlay_hook.lua");
    /// <summary>
    /// The ! relies on the constructor having set RootOverride for the test's lifetime.
    /// </summary>
    protected string OverlayCfg => Path.Combine(Log.RootOverride!, "overlay.cfg");

    protected static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    /// <summary>Sets an implicit-layer value in one hive, as another program's installer would.</summary>
    protected static void Register(RegistryKey hive, string manifest, int data = 0)
    {
        // CreateSubKey opens the key or creates it; the manifest path is the value name and the
        // data is stored as a DWORD.
        using var key = hive.CreateSubKey(XrLayerInstaller.ImplicitKey);
        key.SetValue(manifest, data, RegistryValueKind.DWord);
    }

    protected static int? Registered(RegistryKey hive, string manifest)
    {
        using var key = hive.OpenSubKey(XrLayerInstaller.ImplicitKey);
        // Gives null when the key or value is missing, or when the stored value is not an int.
        return key?.GetValue(manifest) as int?;
    }

    /// <summary>
    /// Opens the 64-bit view explicitly so that HKLM access is not redirected to the 32-bit view.
    /// </summary>
    protected static RegistryKey MachineHive => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

    private static void ClearRegistry()
    {
        // Passing false means a missing key does not throw, so clearing also works when nothing
        // was registered.
        Registry.CurrentUser.DeleteSubKeyTree(XrLayerInstaller.ImplicitKey, false);
        MachineHive.DeleteSubKeyTree(XrLayerInstaller.ImplicitKey, false);
        Registry.CurrentUser.DeleteSubKeyTree(ToolkitKey, false);
    }

    public void Dispose()
    {
        ClearRegistry();
        Log.RootOverride = null;
        AppInstall.RootOverride = null;
        DcsPaths.SavedGamesRootOverride = null;
        // Deletion failures are swallowed, so a file still in use does not fail the test.
        try { Directory.Delete(Root, true); } catch { }
    }
}

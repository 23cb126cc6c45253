/*
 * OpenXR tests over the Sandbox's registry: the layer is deployed, registered, disabled and
 * removed through OverlayInstaller, a stale registration is replaced, the stream-capture reorder
 * is applied and restored across hives, and the toolkit protection is set and undone only when it
 * was ours.
 */
using Microsoft.Win32;

namespace QUADETIX.Tests;

public class OpenXrTests : Sandbox
{
    /// <summary>
    /// Manifest path of the capture layer registered in the machine hive for the reorder test.
    /// </summary>
    private const string Mirror = @"C:\Program Files\obs-studio\data\obs-plugins\win-capture\obsmirror.json";

    [Fact]
    public void Layer_IsDeployedRegisteredDisabledAndRemoved()
    {
        var installer = new OverlayInstaller(Paths, Config);
        Assert.True(installer.Install().Ok);
        Assert.True(File.Exists(XrLayerInstaller.DllPath));
        // JSON escapes each backslash, so the path appears with them doubled in the manifest text.
        Assert.Contains(XrLayerInstaller.DllPath.Replace("\\", "\\\\"), File.ReadAllText(XrLayerInstaller.ManifestPath));
        // 0 means enabled; turning VrHelmetDisplay off below writes 1.
        Assert.Equal(0, Registered(Registry.CurrentUser, XrLayerInstaller.ManifestPath));
        Assert.Equal("VR helmet display: registered and enabled", OverlayInstaller.VrStatus());

        Config.VrHelmetDisplay = false;
        installer.ApplySettings();
        Assert.Equal(1, Registered(Registry.CurrentUser, XrLayerInstaller.ManifestPath));

        Assert.True(installer.Uninstall().Ok);
        Assert.False(Directory.Exists(XrLayerInstaller.Dir));
        Assert.Null(Registered(Registry.CurrentUser, XrLayerInstaller.ManifestPath));
        Assert.Equal("VR helmet display: not deployed", OverlayInstaller.VrStatus());
    }

    [Fact]
    public void SetRegistered_ReplacesOurManifestRegisteredFromElsewhere()
    {
        // Same manifest name in another folder, so IsOurs matches it and SetRegistered drops it.
        var stale = @"D:\old\XR_APILAYER_QUADETIX_hmd.json";
        Register(Registry.CurrentUser, stale);

        XrLayerInstaller.SetRegistered(true);

        Assert.Null(Registered(Registry.CurrentUser, stale));
        Assert.Equal(0, Registered(Registry.CurrentUser, XrLayerInstaller.ManifestPath));
    }

    /// <summary>
    /// Mono's registry lists a key's values in hash order, not the order they were written, so
    /// only the move across hives (HKLM is read before HKCU) is asserted here.
    /// </summary>
    [Fact]
    public void StreamOrder_ApplyMovesOursBesideTheCaptureAndRestorePutsItBack()
    {
        Register(MachineHive, Mirror);
        XrLayerInstaller.SetRegistered(true);
        var plan = XrLayerOrder.Assess();
        Assert.Equal(XrLayerOrder.Verdict.NeedsReorder, plan.Result);
        Assert.Contains("obsmirror SHOOTS TOO EARLY", XrLayerOrder.Describe());

        // Apply moves our registration from HKCU into HKLM beside the capture layer and records a
        // backup.
        XrLayerOrder.Apply(plan);

        Assert.True(XrLayerOrder.HasBackup);
        Assert.Equal(0, Registered(MachineHive, XrLayerInstaller.ManifestPath));
        Assert.Equal(0, Registered(MachineHive, Mirror));
        Assert.Null(Registered(Registry.CurrentUser, XrLayerInstaller.ManifestPath));

        // Restore moves it back to HKCU, removes the HKLM copy, leaves the capture layer, and
        // clears the backup.
        Assert.True(XrLayerOrder.Restore().Ok);
        Assert.False(XrLayerOrder.HasBackup);
        Assert.Null(Registered(MachineHive, XrLayerInstaller.ManifestPath));
        Assert.Equal(0, Registered(MachineHive, Mirror));
        Assert.Equal(0, Registered(Registry.CurrentUser, XrLayerInstaller.ManifestPath));
    }

    [Fact]
    public void Toolkit_IsProtectedOnlyWhenUnsetAndUnprotectedOnlyWhenOurs()
    {
        // The first call creates the value 1 and says so; the second finds it set and reports
        // created false; UnprotectDcs removes only our value.
        Assert.Contains("compatibility applied", OpenXrToolkit.ProtectDcs(out var created));
        Assert.True(created);
        Assert.Equal(1, OpenXrToolkit.InterceptorSetting());
        OpenXrToolkit.ProtectDcs(out created);
        Assert.False(created);
        OpenXrToolkit.UnprotectDcs();
        Assert.Null(OpenXrToolkit.InterceptorSetting());

        // A value the user already set is left as it is by both calls.
        using (var key = Registry.CurrentUser.CreateSubKey(ToolkitKey)) key.SetValue("disable_interceptor", 0, RegistryValueKind.DWord);
        Assert.Contains("left untouched", OpenXrToolkit.ProtectDcs(out created));
        Assert.False(created);
        OpenXrToolkit.UnprotectDcs();
        Assert.Equal(0, OpenXrToolkit.InterceptorSetting());
    }
}

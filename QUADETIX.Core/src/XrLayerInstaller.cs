using System.IO.Compression;
using System.Text.Json;
using Microsoft.Win32;

namespace QUADETIX.Core;

/// <summary>
/// The VR helmet display: an OpenXR implicit API layer, laid down per user (no admin needed) beside
/// the app's other files and registered in HKCU. The registry value is named by the manifest path;
/// its data is 0 while the layer is enabled and 1 while it is disabled.
/// </summary>
public static class XrLayerInstaller
{
    public const string ImplicitKey = @"SOFTWARE\Khronos\OpenXR\1\ApiLayers\Implicit";

    private const string LayerName = "XR_APILAYER_QUADETIX_hmd";
    private const string GuideName = "VR-HELMET-DISPLAY.txt";

    /// <summary>Under the same home as the log, so Log.RootOverride moves the layer too.</summary>
    public static string Dir => Path.Combine(Log.LogDir, "openxr");
    public static string DllPath => Path.Combine(Dir, LayerName + ".dll");
    public static string ManifestPath => Path.Combine(Dir, LayerName + ".json");

    /// <summary>Lays the layer's DLL at DllPath and a manifest pointing at it at ManifestPath.</summary>
    public static bool Deploy(ZipArchive payload)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllBytes(DllPath, Payload.ReadBytes(payload, "xrlayer/" + LayerName + ".dll"));
            var manifest = new
            {
                file_format_version = "1.0.0",
                api_layer = new
                {
                    name = LayerName,
                    library_path = DllPath,
                    api_version = "1.0",
                    implementation_version = "1",
                    description = "F-14B(U) Fictional HMD - VR helmet display",
                    disable_environment = "DISABLE_" + LayerName,
                },
            };
            File.WriteAllText(ManifestPath, JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }));
            Log.Info("openxr layer deployed: " + DllPath);
            return true;
        }
        catch (Exception ex)
        {
            Log.Error("openxr layer could not be deployed", ex);
            return false;
        }
    }

    /// <summary>
    /// Registers our manifest in HKCU, enabled (0) or disabled (1). A registration of our manifest
    /// from another folder is replaced; an existing one keeps its place in the chain.
    /// </summary>
    public static void SetRegistered(bool enabled)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(ImplicitKey, true);
            foreach (var v in XrLayerOrder.Read(XrLayerOrder.Hkcu)
                         .Where(v => XrLayerOrder.IsOurs(v) && !string.Equals(v.ValueName, ManifestPath, StringComparison.OrdinalIgnoreCase)))
            {
                key.DeleteValue(v.ValueName, false);
                Log.Info("openxr layer: dropped a registration pointing elsewhere: " + v.ValueName);
            }
            if (key.GetValue(ManifestPath) is null) Log.Info("openxr layer: registering " + ManifestPath);
            key.SetValue(ManifestPath, enabled ? 0 : 1, RegistryValueKind.DWord);
        }
        catch (Exception ex) { Log.Warn("openxr layer: could not register: " + ex.Message); }
    }

    /// <summary>Puts the payload's short guide for the VR display beside the layer.</summary>
    public static void DeployGuide(ZipArchive payload)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllBytes(Path.Combine(Dir, GuideName), Payload.ReadBytes(payload, "xrlayer/" + GuideName));
        }
        catch (Exception ex) { Log.Warn("openxr layer: could not place the guide: " + ex.Message); }
    }

    /// <summary>Deletes our registrations from both hives where it may, then our layer files.</summary>
    public static void Remove()
    {
        foreach (var (hive, label) in new[] { (RegistryHive.CurrentUser, XrLayerOrder.Hkcu), (RegistryHive.LocalMachine, XrLayerOrder.Hklm) })
        {
            try
            {
                using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
                using var key = root.OpenSubKey(ImplicitKey, true);
                // Read finds no values where the key is absent, so key is open whenever this loops.
                foreach (var v in XrLayerOrder.Read(label).Where(XrLayerOrder.IsOurs))
                {
                    key!.DeleteValue(v.ValueName, false);
                    Log.Info("openxr layer: unregistered " + v.ValueName);
                }
            }
            catch (Exception ex) { Log.Warn("openxr layer: could not sweep " + hive + ": " + ex.Message); }
        }
        try
        {
            if (Directory.Exists(Dir)) Directory.Delete(Dir, recursive: true);
        }
        catch (Exception ex) { Log.Warn("openxr layer: could not remove " + Dir + ": " + ex.Message); }
    }

    private static IEnumerable<XrLayerOrder.LayerValue> Chain() =>
        XrLayerOrder.Read(XrLayerOrder.Hklm).Concat(XrLayerOrder.Read(XrLayerOrder.Hkcu));

    public static bool IsRegistered() => Chain().Any(XrLayerOrder.IsOurs);

    /// <summary>One line on the layer's state, for the tray's status view.</summary>
    public static string Describe()
    {
        if (!File.Exists(DllPath)) return "VR helmet display: not deployed";
        var ours = Chain().FirstOrDefault(XrLayerOrder.IsOurs);
        if (ours is null) return "VR helmet display: deployed but not registered";
        return ours.Enabled ? "VR helmet display: registered and enabled" : "VR helmet display: registered, disabled";
    }

    /// <summary>The implicit layers in the loader's order, ours marked, then the capture verdict.</summary>
    public static string DescribeChain()
    {
        var lines = new List<string> { "OpenXR implicit layers (loader order):" };
        foreach (var v in Chain())
            lines.Add($"  {v.Hive} {v.Label}  {(v.Enabled ? "enabled" : "disabled")}{(XrLayerOrder.IsOurs(v) ? "  <-- ours" : "")}");
        if (lines.Count == 1) lines.Add("  (none registered)");
        lines.Add(XrLayerOrder.Describe());
        return string.Join(Environment.NewLine, lines);
    }
}

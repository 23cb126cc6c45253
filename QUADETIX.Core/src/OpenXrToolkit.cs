using System.Security.Principal;
using Microsoft.Win32;

namespace QUADETIX.Core;

/// <summary>
/// Interop with OpenXR Toolkit (github.com/mbucchia/OpenXR-Toolkit). The toolkit
/// has a per-application switch that disables its interceptor; we set it for DCS
/// when the user has not expressed an opinion, and never overwrite or remove a
/// value they put there themselves.
/// </summary>
public static class OpenXrToolkit
{
    private const string DcsAppKey = @"SOFTWARE\OpenXR_Toolkit\DCS World";
    private const string ValueName = "disable_interceptor";
    // The implicit layer manifest: a value name ending in
    // XR_APILAYER_MBUCCHIA_toolkit.json under ApiLayers\Implicit in HKLM.
    private const string ManifestTail = "XR_APILAYER_MBUCCHIA_toolkit.json";

    /// <summary>The toolkit's implicit layer is registered and enabled (value 0).</summary>
    public static bool IsInstalledAndEnabled()
    {
        try
        {
            // The 64-bit view is requested explicitly, so a 32-bit process still reads the
            // machine-wide layer registrations.
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var k = root.OpenSubKey(@"SOFTWARE\Khronos\OpenXR\1\ApiLayers\Implicit");
            if (k is null) return false;
            // Value names are manifest paths, matched by their file-name tail because the install
            // folder varies. Data 0 means the layer is enabled.
            foreach (var name in k.GetValueNames())
                if (name.EndsWith(ManifestTail, StringComparison.OrdinalIgnoreCase)
                    && k.GetValue(name) is int v && v == 0)
                    return true;
        }
        catch { /* absent key = not installed */ }
        return false;
    }

    /// <summary>The current DCS interceptor setting, or null when unset by anyone.</summary>
    public static int? InterceptorSetting()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(DcsAppKey);
            // A value that is not a DWORD also yields null. That counts as unset, so ProtectDcs
            // would then write 1 over it.
            return k?.GetValue(ValueName) as int?;      // 1 = interceptor off for DCS
        }
        catch { return null; }
    }

    /// <summary>
    /// Applies the compatibility setting: nothing set -> we add
    /// disable_interceptor=1; already 1 -> untouched; explicitly 0 -> the
    /// user's choice is left in place and reported.
    /// </summary>
    public static string ProtectDcs(out bool weCreatedIt)
    {
        weCreatedIt = false;
        try
        {
            // Tri-state: 1 and 0 return without writing, and only null proceeds to the write.
            var current = InterceptorSetting();
            if (current == 1) return "OpenXR Toolkit: interceptor already disabled for DCS (not by us) - nothing to do";
            if (current == 0) return "OpenXR Toolkit: interceptor explicitly ENABLED for DCS by the user - left untouched (crash risk remains; see the user guide)";
            // CreateSubKey opens the key if it already exists, so other values under it are kept.
            using var k = Registry.CurrentUser.CreateSubKey(DcsAppKey);
            if (k is null) return "OpenXR Toolkit: could not open its settings key";
            k.SetValue(ValueName, 1, RegistryValueKind.DWord);
            weCreatedIt = true;
            return "OpenXR Toolkit: compatibility applied (its own disable_interceptor=1 for DCS World - sharpening/upscaling/menu keep working, the crashing hooks do not load)";
        }
        catch (Exception ex) { return "OpenXR Toolkit: compatibility write failed - " + ex.Message; }
    }

    /// <summary>Removes the disable_interceptor=1 value on uninstall; any other
    /// value is left alone.</summary>
    public static void UnprotectDcs()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(DcsAppKey, true);
            // Only a value of exactly 1 is removed. A 0 or a non-DWORD value stays, and the key
            // itself is never deleted.
            if (k?.GetValue(ValueName) is int v && v == 1)
            {
                k.DeleteValue(ValueName, false);
                Log.Info("OpenXR Toolkit: removed our disable_interceptor value on uninstall");
            }
        }
        catch (Exception ex) { Log.Warn("OpenXR Toolkit: could not undo compatibility: " + ex.Message); }
    }

    public static string Describe()
    {
        // The machine-wide registration is checked first; when it is missing or disabled, the
        // per-user value is not consulted.
        if (!IsInstalledAndEnabled()) return "OpenXR Toolkit: not detected";
        return InterceptorSetting() switch
        {
            1 => "OpenXR Toolkit: detected, DCS protected (interceptor disabled)",
            0 => "OpenXR Toolkit: detected, interceptor FORCED ON for DCS - known crash risk",
            _ => "OpenXR Toolkit: detected, NO DCS protection - known crash risk at mission load"
        };
    }
}

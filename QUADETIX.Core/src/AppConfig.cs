using System.Text.Json;
using System.Text.Json.Serialization;

namespace QUADETIX.Core;

/// <summary>User settings plus installer state, in one small file beside the log.</summary>
public sealed class AppConfig
{
    /// <summary>
    /// Settings that are missing from an older file keep the initial values below, because
    /// deserialisation starts from a new instance. Missing settings therefore default to true where
    /// true is set here.
    /// </summary>
    public bool Installed { get; set; }
    public string? InstallDirOverride { get; set; }
    public string? SavedGamesOverride { get; set; }
    public bool CueingEnabled { get; set; } = true;
    public bool HmdEnabled { get; set; } = true;
    public bool HudBlanking { get; set; } = true;
    public bool Diagnostics { get; set; }
    /// <summary>Empty means all monitors.</summary>
    public string MainMonitor { get; set; } = "";
    public bool TidBindsHmd { get; set; }
    public bool MonoGreen { get; set; }
    /// <summary>Show the QUADETIX in the VR scene as a flat window, alongside the 2D one.</summary>
    public bool VrHelmetDisplay { get; set; } = true;
    /// <summary>Distance (metres) from the eye to that window.</summary>
    public double VrDistanceM { get; set; } = 8.0;
    public bool VisorSync { get; set; }
    public double VrEye { get; set; }
    public bool FlatDisplayInVr { get; set; }
    /// <summary>The build for which the drift prompt was last shown.</summary>
    public string? LastDriftPromptVersion { get; set; }
    /// <summary>Which release channel to follow.</summary>
    public UpdateChannel UpdateChannel { get; set; }
    public bool LicenceRevoked { get; set; }
    public double TextSizeMil { get; set; } = 17;
    public double Brightness { get; set; } = 1.0;
    public bool ToolkitProtectionByUs { get; set; }
    public bool ToolkitPromptDeclined { get; set; }
    public bool StreamOrderPromptDeclined { get; set; }
    /// <summary>Run at sign-in.</summary>
    public bool StartWithWindows { get; set; }
    public bool ShareUsageData { get; set; }
    public bool CheckUpdatesOnStart { get; set; } = true;

    [JsonIgnore]
    public static string ConfigPath => Path.Combine(Log.LogDir, "config.json");

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Returns defaults if the file is missing or unreadable, or if it holds just "null". It never
    /// throws.
    /// </summary>
    public static AppConfig Load()
    {
        try
        {
            if (File.Exists(ConfigPath))
            {
                return JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(ConfigPath), JsonOpts) ?? new AppConfig();
            }
        }
        catch (Exception e)
        {
            Log.Warn("config unreadable, using defaults: " + e.Message);
        }
        return new AppConfig();
    }

    /// <summary>
    /// Failures are only logged, so the caller cannot tell that the settings were not written.
    /// </summary>
    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Log.LogDir);
            File.WriteAllText(ConfigPath, JsonSerializer.Serialize(this, JsonOpts));
        }
        catch (Exception e)
        {
            Log.Error("could not save config", e);
        }
    }
}

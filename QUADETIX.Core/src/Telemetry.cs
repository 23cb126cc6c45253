using System.Text.Json;

namespace QUADETIX.Core;

/// <summary>
/// What QUADETIX observed about your install, kept locally as a JSON-lines event file.
/// </summary>
public static class Telemetry
{
    /// <summary>
    /// Where installs get reported to, once it exists. Empty today, so this never issues a
    /// network call, it only writes a local file.
    /// </summary>
    public const string Endpoint = "";

    /// <summary>True once <see cref="Endpoint"/> is set.</summary>
    public static bool RemoteAvailable => !string.IsNullOrWhiteSpace(Endpoint);

    public static string EventFile => Path.Combine(Log.LogDir, "quadetix-events.jsonl");

    public static void Record(string @event, object? data = null)
    {
        try
        {
            var rec = new Dictionary<string, object?>
            {
                ["ts"] = DateTime.UtcNow.ToString("o"),
                ["event"] = @event,
                ["version"] = Version.App,
                ["build"] = Version.Build,
            };
            if (data is not null)
                foreach (var p in data.GetType().GetProperties())
                    rec[p.Name] = p.GetValue(data);

            // The lock only orders writers inside this process.
            lock (Gate)
            {
                Directory.CreateDirectory(Log.LogDir);
                // A tester who leaves the tray running for weeks must not grow this without bound.
                if (File.Exists(EventFile))
                {
                    var lines = File.ReadAllLines(EventFile);
                    // Past 2000 lines, keep the newest 1000, then append. The file therefore stays
                    // between 1 and 2001 lines.
                    if (lines.Length > 2000)
                        File.WriteAllLines(EventFile, lines.TakeLast(1000));
                }
                // One JSON object per line, which is the JSON-lines format EventFile names.
                File.AppendAllText(EventFile, JsonSerializer.Serialize(rec) + Environment.NewLine, System.Text.Encoding.UTF8);
            }
        }
        catch { /* telemetry must never break the product it observes */ }
    }

    /// <summary>
    /// The DCS build as recorded in <c>autoupdate.cfg</c> of the install folder, or "unknown".
    /// </summary>
    public static string DcsVersion(DcsPaths paths)
    {
        try
        {
            var f = Path.Combine(paths.InstallDir, "autoupdate.cfg");
            if (!File.Exists(f)) return "unknown";
            using var doc = JsonDocument.Parse(File.ReadAllText(f));
            // "version" must be a JSON string. A number makes GetString throw, which is caught as
            // "unknown".
            return doc.RootElement.TryGetProperty("version", out var v) ? (v.GetString() ?? "unknown") : "unknown";
        }
        catch { return "unknown"; }
    }

    /// <summary>
    /// Whether the helmet proved itself live on the last run dcs.log recorded.
    /// <c>null</c> means there is no evidence either way YET, which is not the same as "no".
    /// </summary>
    public static bool? HelmetInitialisedLastRun(DcsPaths paths)
    {
        try
        {
            var f = Path.Combine(paths.LogsDir, "dcs.log");
            if (!File.Exists(f)) return null;
            // FileShare.ReadWrite | Delete lets the read succeed while the game still has the log
            // open.
            using var fs = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var sr = new StreamReader(fs);
            // Read the whole file and search, so a marker is never cut in half.
            var text = sr.ReadToEnd();
            if (text.Contains("QUADETIX bridge device initialised", StringComparison.Ordinal)) return true;
            // True if the init marker is present. False if the F14BU tag appears without the
            // marker. Null if neither appears.
            return text.Contains("F14BU", StringComparison.Ordinal) ? false : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// One shared gate for every Record call.
    /// </summary>
    static readonly object Gate = new();
}

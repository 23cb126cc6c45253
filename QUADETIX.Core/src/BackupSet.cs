using System.Security.Cryptography;
using System.Text.Json;

namespace QUADETIX.Core;

/// <summary>
/// One file the installer writes, with what is needed to restore or delete it on uninstall.
/// </summary>
public sealed class BackupEntry
{
    /// <summary>Key identifying the file; also names its backup copy.</summary>
    public string RelativeKey { get; set; } = "";

    public string OriginalPath { get; set; } = "";
    public string BackupPath { get; set; } = "";

    /// <summary>True when the file did not exist before we wrote it; uninstall deletes it instead.</summary>
    public bool WasAbsent { get; set; }

    /// <summary>True when our block is merged into the file rather than the file being wholly ours.</summary>
    public bool IsMerged { get; set; }

    /// <summary>
    /// Hex strings from Sha256, 64 upper-case characters. An empty string means no hash was taken.
    /// </summary>
    public string OriginalSha { get; set; } = "";
    public string InstalledSha { get; set; } = "";
}

public sealed class BackupSet
{
    public string Version { get; set; } = BuildInfo.Version;
    public string BuildId { get; set; } = BuildInfo.BuildId;
    public int DeviceId { get; set; }
    public DateTime InstalledUtc { get; set; } = DateTime.UtcNow;
    public bool AdoptedUnknownPredecessor { get; set; }
    public List<BackupEntry> Entries { get; set; } = new();

    public static string StoreDir => Path.Combine(Log.LogDir, "backup");
    public static string LedgerPath => Path.Combine(StoreDir, "install.json");

    /// <summary>
    /// Streams the file, so large files are not read into memory. Logs show only the first 12
    /// characters.
    /// </summary>
    public static string Sha256(string path)
    {
        using var sha = SHA256.Create();
        using var fs = File.OpenRead(path);
        return Convert.ToHexString(sha.ComputeHash(fs));
    }

    /// <summary>
    /// Returns null both when there is no ledger and when it cannot be read; only the log tells
    /// them apart.
    /// </summary>
    public static BackupSet? Load()
    {
        try
        {
            if (!File.Exists(LedgerPath))
            {
                return null;
            }
            return JsonSerializer.Deserialize<BackupSet>(File.ReadAllText(LedgerPath), JsonOpts);
        }
        catch (Exception e)
        {
            Log.Error("install ledger unreadable", e);
            return null;
        }
    }

    /// <summary>
    /// Unlike AppConfig.Save, failures propagate to the caller.
    /// </summary>
    public void Save()
    {
        Directory.CreateDirectory(StoreDir);
        File.WriteAllText(LedgerPath, JsonSerializer.Serialize(this, JsonOpts));
    }

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    /// <summary>
    /// Record that a file is ours with no stock content behind it, so uninstall removes it.
    /// </summary>
    public BackupEntry RecordAdoptedAsAbsent(string key, string originalPath)
    {
        var e = new BackupEntry
        {
            RelativeKey = key,
            OriginalPath = originalPath,
            BackupPath = Path.Combine(StoreDir, key + ".bak"),
            WasAbsent = true,
        };
        if (File.Exists(originalPath))
        {
            e.InstalledSha = Sha256(originalPath);
        }
        Entries.Add(e);
        Log.Info($"adopted {key}: {originalPath} (recorded as added by us)");
        return e;
    }

    /// <summary>
    /// Remove the backup store entirely.
    /// </summary>
    public static void Clear()
    {
        try
        {
            if (Directory.Exists(StoreDir))
            {
                Directory.Delete(StoreDir, recursive: true);
            }
        }
        catch (Exception e)
        {
            Log.Warn("could not clear backup store: " + e.Message);
        }
    }

    /// <summary>
    /// Snapshot one file exactly once. A second call for the same key refreshes the baseline only when
    /// the stock content changed, because the original is the whole point.
    /// </summary>
    public BackupEntry Capture(string key, string originalPath, bool merged = false, bool owned = false, bool binary = false)
    {
        // Keys are matched exactly and case-sensitively. IsMerged takes the value from the latest
        // call.
        var existing = Entries.FirstOrDefault(e => e.RelativeKey == key);
        if (existing is not null)
        {
            existing.IsMerged = merged;
            RefreshIfStockChanged(existing, merged);
            return existing;
        }

        Directory.CreateDirectory(StoreDir);
        var entry = new BackupEntry
        {
            RelativeKey = key,
            OriginalPath = originalPath,
            BackupPath = Path.Combine(StoreDir, key + ".bak"),
            WasAbsent = owned || !File.Exists(originalPath),
            IsMerged = merged,
        };

        // For binary files, owned has no effect: an existing file is always copied and restored on
        // uninstall.
        if (binary)
        {
            if (File.Exists(originalPath))
            {
                File.Copy(originalPath, entry.BackupPath, overwrite: true);
                entry.OriginalSha = Sha256(entry.BackupPath);
                entry.WasAbsent = false;
                Log.Info($"backed up {key}: {originalPath} (sha {entry.OriginalSha[..12]})");
            }
            else
            {
                // A binary file has no foreign content to preserve, so absent is the honest baseline:
                // uninstall deletes our copy.
                entry.WasAbsent = true;
                Log.Info(key + " did not exist; will be removed on uninstall");
            }
            Entries.Add(entry);
            return entry;
        }

        if (File.Exists(originalPath))
        {
            var text = File.ReadAllText(originalPath);
            // Only merged files are passed through the legacy strip. The reference check skips the
            // string comparison when the same instance comes back.
            var stock = merged ? LegacyMerge.Strip(text, key) : text;
            if (!ReferenceEquals(stock, text) && stock != text)
            {
                // A previous (pre-installer) deployment was found in the file and stripped; what is
                // left is banked as the stock baseline rather than the file as it stood.
                LuaMerge.WriteLua(entry.BackupPath, stock);
                Log.Warn(key + ": found a previous (pre-installer) QUADETIX deployment; removed it and banked the recovered stock file as the baseline.");
            }
            else
            {
                File.Copy(originalPath, entry.BackupPath, overwrite: true);
            }
            entry.OriginalSha = Sha256(entry.BackupPath);
            Log.Info($"backed up {key}: {originalPath} (sha {entry.OriginalSha[..12]})");
            // The copy in history is the banked baseline, not the file as it stood.
            FileHistory.Keep(originalPath, File.ReadAllText(entry.BackupPath));
        }
        else
        {
            Log.Info(key + " did not exist; will be removed on uninstall");
        }

        Entries.Add(entry);
        return entry;
    }

    /// <summary>
    /// A merged file can change under our feet - a game update ships a new one, another mod rewrites it -
    /// so a backup taken from it can go stale. When the content left after stripping our block differs
    /// from the recorded baseline, re-capture it as the new baseline and warn.
    /// </summary>
    private static void RefreshIfStockChanged(BackupEntry entry, bool merged)
    {
        // Only merged files are re-checked; a whole-file entry keeps its first baseline.
        if (!merged || !File.Exists(entry.OriginalPath))
        {
            return;
        }
        var stock = LuaMerge.StripBlock(File.ReadAllText(entry.OriginalPath));

        // A file we created that another mod has since written into: clear the flag so uninstall edits it
        // rather than deleting what is now somebody else's file.
        if (entry.WasAbsent)
        {
            // Only whitespace left outside our block means no other content to preserve, so
            // deleting on uninstall still stands.
            if (stock.Trim().Length == 0)
            {
                return;
            }
            entry.WasAbsent = false;
            Log.Warn(entry.RelativeKey + ": another mod has written into a file we created; it will be preserved on uninstall from now on rather than deleted.");
        }

        // A missing backup gives null, which never equals the stripped text, so a baseline is
        // always written then.
        var recorded = File.Exists(entry.BackupPath) ? File.ReadAllText(entry.BackupPath) : null;
        if (recorded == stock)
        {
            return; // Nothing changed outside our block.
        }

        // Content outside our block changed since we last looked. Keep the version we were about to
        // replace rather than making it unrecoverable.
        FileHistory.Keep(entry.OriginalPath, recorded);
        if (recorded is not null && recorded.Trim().Length > 0 && stock.Trim().Length == 0)
        {
            Log.Warn(entry.RelativeKey + ": this file had other content and now has none. A copy of the previous version is kept in " + FileHistory.Dir);
        }

        // Stale baseline. Replace it and say so.
        Directory.CreateDirectory(StoreDir);
        LuaMerge.WriteLua(entry.BackupPath, stock);
        entry.OriginalSha = Sha256(entry.BackupPath);
        FileHistory.Keep(entry.OriginalPath, stock);
        Log.Warn(entry.RelativeKey + ": content outside our block changed since the last install; re-captured it as the new baseline.");
    }

    /// <summary>
    /// Called after writing. If the file is absent, any earlier InstalledSha is kept.
    /// </summary>
    public void RecordInstalled(BackupEntry entry)
    {
        if (File.Exists(entry.OriginalPath))
        {
            entry.InstalledSha = Sha256(entry.OriginalPath);
        }
    }

    public void RecordAllInstalled()
    {
        foreach (var e in Entries)
        {
            RecordInstalled(e);
        }
    }
}

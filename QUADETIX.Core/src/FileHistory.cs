namespace QUADETIX.Core;

/// <summary>
/// A dated safety copy of a file we are about to overwrite, kept before the
/// overwrite rather than instead of it.
///
/// Several mods share the same files, mainly Export.lua, and across several
/// rewrites a line belonging to another mod can go missing. So every version
/// that is about to be written is put somewhere recoverable first, and the log
/// names the file.
///
/// Nothing reads what is kept here automatically; it is for a person who wants
/// the missing part back.
/// </summary>
public static class FileHistory
{
    /// <summary>
    /// How many versions of one file to keep. Generous, because the whole point
    /// of this is to still hold the oldest content after the newest rewrite.
    /// </summary>
    private const int KeepPerFile = 30;

    /// <summary>
    /// The folder, under the same log root the rest of the support files use.
    /// </summary>
    public static string Dir => Path.Combine(Log.LogDir, "file-history");

    private const string ReadMe =
        "These are dated copies of files this mod shares with other mods, mainly your\r\n" +
        "DCS Scripts\\Export.lua.\r\n" +
        "\r\n" +
        "A copy is written whenever the content outside our own block changes, so if a\r\n" +
        "line belonging to another mod ever goes missing, the version that still had it\r\n" +
        "is in here. Open the newest one that contains the line, copy the line out, and\r\n" +
        "paste it back into the real file.\r\n" +
        "\r\n" +
        "Nothing reads these automatically. They are kept purely so nothing is ever lost,\r\n" +
        "and they are safe to delete if you want the space back.\r\n";

    /// <summary>
    /// Keep a dated copy of <paramref name="originalPath"/> the way it was about
    /// to be written.
    ///
    /// Call this with the FINAL content that is about to be committed, not the
    /// file as found. Keeping the content being written makes each file's
    /// history a complete chain of that file's own content, and a second write
    /// with the same content is a no-op, so several components can call this.
    /// </summary>
    public static void Keep(string originalPath, string content)
    {
        // Null is ignored, but empty content is still kept as a copy.
        if (content == null) return;
        try
        {
            string name = Path.GetFileName(originalPath);
            if (string.IsNullOrEmpty(name)) return;

            // README is written only when this call creates the folder; a README deleted later is
            // not restored.
            bool fresh = !Directory.Exists(Dir);
            Directory.CreateDirectory(Dir);
            if (fresh)
            {
                try { File.WriteAllText(Path.Combine(Dir, "README.txt"), ReadMe); }
                catch { }
            }

            // Nothing to keep if the newest kept copy already holds this content.
            var latest = Newest(name);
            // Compared only with the newest copy of this name, so returning to an older content
            // still writes a new copy.
            if (latest != null)
            {
                // An unreadable newest copy is treated as different, and the content is kept
                // again.
                try { if (File.ReadAllText(latest) == content) return; }
                catch { }
            }

            // Same-second writes would collide on the plain name, and this can
            // run several times within one second during a full install.
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            string dest = Path.Combine(Dir, $"{name}-{stamp}.bak");
            // Suffixes run -1 to -99. After that the last candidate name is reused and
            // overwritten.
            for (int n = 1; File.Exists(dest) && n < 100; n++)
                dest = Path.Combine(Dir, $"{name}-{stamp}-{n}.bak");

            File.WriteAllText(dest, content);
            Log.Info($"file history: kept {Path.GetFileName(dest)} ({content.Length} chars)");
            // Pruning runs after the write, so the new copy counts within the 30 kept.
            Prune(name);
        }
        catch (Exception ex)
        {
            // Best effort. This runs in front of every overwrite, and a failure
            // here must never be the reason an install stopped part-way.
            Log.Warn($"could not archive {originalPath}: {ex.Message}");
        }
    }

    /// <summary>Every kept copy of <paramref name="fileName"/>, newest first.</summary>
    public static IReadOnlyList<string> For(string fileName)
    {
        try
        {
            if (!Directory.Exists(Dir)) return Array.Empty<string>();
            // The pattern matches only copies of this exact file name followed by a dash.
            var hits = Directory.GetFiles(Dir, fileName + "-*.bak");
            // yyyyMMdd-HHmmss sorts lexically in date order. A same-second copy adds -1 to -99,
            // compared as two digits after the plain copy's -00, so it sorts as the newer one.
            int stamp = fileName.Length + 1;
            string Key(string f)
            {
                var s = Path.GetFileNameWithoutExtension(f);
                return s.Length > stamp + 16 ? s.Substring(0, stamp + 16) + s.Substring(stamp + 16).PadLeft(2, '0') : s + "-00";
            }
            Array.Sort(hits, (a, b) => string.CompareOrdinal(Key(b), Key(a)));
            return hits;
        }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>
    /// What is in the folder, in the diagnostics bundle's own words, so a
    /// report shows whether anything is there and how many versions are kept.
    /// </summary>
    public static string Describe()
    {
        try
        {
            if (!Directory.Exists(Dir)) return "(none kept yet)";
            // Counts copies of every file name together, not per file.
            int n = Directory.GetFiles(Dir, "*.bak").Length;
            return n == 0 ? "(none kept yet)" : $"{n} copy(ies) in {Dir}";
        }
        catch { return "(could not be read)"; }
    }

    private static string? Newest(string fileName)
    {
        var all = For(fileName);
        return all.Count > 0 ? all[0] : null;
    }

    private static void Prune(string fileName)
    {
        var all = For(fileName);
        // The first 30 of the newest-first list survive. A delete that fails leaves that copy in
        // place and is retried on the next prune.
        for (int i = KeepPerFile; i < all.Count; i++)
        {
            try { File.Delete(all[i]); }
            catch { }
        }
    }
}

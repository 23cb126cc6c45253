using System.Text.RegularExpressions;

namespace QUADETIX.Core;

/// <summary>
/// Reads the overlay's own log tail: whether its Present hook was installed,
/// removed or displaced, and the last present-rate heartbeat, and turns that
/// into one plain status sentence. This file only parses.
/// </summary>
public static class MirrorHealth
{
    /// <summary>Compiled once: it runs over the tail of a growing file every few seconds.</summary>
    private static readonly Regex PresentLine = new(
        @"present:\s*\d+\s+frames\s+in\s+[\d.,]+\s*s\s*\(([\d.,]+)/s\)\s*--\s*ours\s+avg\s+([\d.,]+)\s*ms.*?longest\s+gap\s+between\s+presents\s+([\d.,]+)\s*ms",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>What one log tail says about the overlay's hook and presents.</summary>
    public sealed record Report
    {
        /// <summary>The Present hook was installed on a swap chain.</summary>
        public bool Patched { get; init; }
        /// <summary>No swap chain had been created in the process when the hook looked for one.</summary>
        public bool NoSwapChain { get; init; }
        /// <summary>Why our Present hook was removed; null when it never was.</summary>
        public string? Unpatched { get; init; }
        /// <summary>Another hook owned the Present slot when ours tried to leave.</summary>
        public bool LostTheSlot { get; init; }
        /// <summary>The exception with which the overlay disabled itself, when one was logged.</summary>
        public string? Exception { get; init; }
        /// <summary>Another compositor, mirror or capture tool shares the chain.</summary>
        public bool Nested { get; init; }
        /// <summary>The flat overlay stood down for a live headset.</summary>
        public bool StoodDownVr { get; init; }
        /// <summary>Presents per second on the last heartbeat.</summary>
        public double? Fps { get; init; }
        /// <summary>Average time spent in our code per frame.</summary>
        public double? OursAvgMs { get; init; }
        /// <summary>Longest gap between presents on the last heartbeat.</summary>
        public double? LongestGapMs { get; init; }
        /// <summary>A heartbeat has been read.</summary>
        public bool HasPresents => Fps is not null;
    }

    /// <summary>Parses one tail of the overlay's log; null fields mean "no such evidence in that tail".</summary>
    /// <remarks>
    /// Walks the tail once; for the removal reason, the exception and the
    /// heartbeat, the last occurrence wins.
    /// </remarks>
    public static Report Read(IEnumerable<string> lines)
    {
        // These flags are sticky: once a line sets one, no later line clears it.
        bool patched = false, nothing = false, nested = false, vr = false, lost = false;
        string? unpatched = null, exception = null;
        double? fps = null, ours = null, gap = null;
        foreach (var raw in lines)
        {
            // A null line counts as empty.
            var l = raw ?? "";
            if (l.Contains("Present patched on the FIRST swap chain", StringComparison.OrdinalIgnoreCase)) patched = true;
            if (l.Contains("NOTHING in this process has created a swap chain", StringComparison.OrdinalIgnoreCase)) nothing = true;
            if (l.Contains("nested Present observed", StringComparison.OrdinalIgnoreCase)) nested = true;
            if (l.Contains("flat overlay standing down", StringComparison.OrdinalIgnoreCase)) vr = true;
            if (l.Contains("another hook now owns the vtable slot", StringComparison.OrdinalIgnoreCase)) lost = true;
            var up = l.IndexOf("UNPATCHED Present", StringComparison.OrdinalIgnoreCase);
            if (up >= 0)
            {
                // The reason is whatever sits in the parentheses that close the line.
                var open = l.IndexOf('(', up);
                // Searching for ") --" from the end of the line lets the reason contain
                // parentheses: "UNPATCHED Present (hook (x) seen) -- off" gives "hook (x) seen".
                // Without that closing marker, the result is "reason not recorded".
                var close = open < 0 ? -1 : l.LastIndexOf(") --", StringComparison.Ordinal);
                unpatched = open < 0 || close <= open ? "reason not recorded" : l[(open + 1)..close];
            }
            var ex = l.IndexOf("EXCEPTION", StringComparison.OrdinalIgnoreCase);
            // Both words must appear, so unrelated lines mentioning an exception are ignored. The
            // text is kept from "EXCEPTION" up to the first "--".
            if (ex >= 0 && l.Contains("in the overlay", StringComparison.OrdinalIgnoreCase))
                exception = l[ex..].Split("--")[0].Trim();               // drop the " -- ..." note the line carries
            // Example: "present: 5400 frames in 60,0 s (90.0/s) -- ours avg 0.123 ms ... longest
            // gap between presents 33,4 ms" gives 90, 0.123 and 33.4.
            var m = PresentLine.Match(l);
            if (m.Success)
            {
                // All three come from the same heartbeat line. A group that fails to parse becomes
                // null while the others still take that line's values.
                fps = Num(m.Groups[1].Value);
                ours = Num(m.Groups[2].Value);
                gap = Num(m.Groups[3].Value);
            }
        }
        return new Report
        {
            Patched = patched, NoSwapChain = nothing, Unpatched = unpatched, LostTheSlot = lost,
            Exception = exception, Nested = nested, StoodDownVr = vr,
            Fps = fps, OursAvgMs = ours, LongestGapMs = gap,
        };
    }

    /// <summary>Invariant parse: the line's decimal separator may be a comma or a point.</summary>
    private static double? Num(string s) =>
        double.TryParse(s.Replace(',', '.'), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : null;

    /// <summary>One plain sentence summarising a report.</summary>
    public static string Describe(Report r)
    {
        var parts = new List<string>();
        if (r.Exception is not null)
            parts.Add($"*** the overlay hit {r.Exception} and DISABLED ITSELF for that session (DCS keeps running, nothing of ours draws after it)");
        if (r.Unpatched is not null)
            parts.Add($"*** we UNPATCHED our own Present hook: {r.Unpatched} -- flat display off for that session");
        if (r.LostTheSlot)
            parts.Add("*** another hook owned the Present slot when we tried to leave, so we stayed as a pass-through");
        // The no-swap-chain finding replaces the generic "no Patched line" note; at most one of
        // the two is reported.
        if (r.NoSwapChain)
            parts.Add("*** Present was NEVER patched: 60 s after arming nothing in the process had created a swap chain, so a renderer was already up before we loaded");
        else if (!r.Patched)
            parts.Add("no 'Present patched' line in this log tail");
        // HasPresents depends on Fps alone, so a gap or share that failed to parse prints as empty
        // text.
        if (r.HasPresents)
            parts.Add($"DCS presented {r.Fps:0.#}/s, longest gap {r.LongestGapMs:0.#} ms, our share {r.OursAvgMs:0.###} ms per frame");
        else
            parts.Add("no present statistics in this log tail (the flat window may never have presented, or the tail is older than the flight)");
        if (r.Nested) parts.Add("nested Present seen (another compositor, mirror or capture tool is in the same chain)");
        if (r.StoodDownVr) parts.Add("flat overlay stood down for a live headset (by design; 'Flat Screen Too (in VR)' turns it back on)");
        // The "***" findings are added first, so the most serious reasons lead the sentence.
        return string.Join("; ", parts);
    }
}

using System;
using System.Linq;
using System.Text.RegularExpressions;
namespace QUADETIX.Core {
  public static class LegacyMerge {
    /// <summary>
    /// Cuts from the banner line to the end of the file, plus the run of "--" comment lines
    /// directly above it. The content comes back unchanged when there is no banner or QUADETIX text
    /// remains above the cut. Example: "a", "-- x", banner, "b" gives "a\r\n".
    /// </summary>
    private static string StripDeviceInit(string content) {
      string[] lines = content.Replace("\r\n", "\n").Split('\n');
      int mark = Array.FindIndex(lines, l => l.Contains("F-14B(U) QUADETIX Mod", StringComparison.Ordinal));
      if (mark < 0) return content;
      int first = mark;
      while (first > 0 && lines[first - 1].TrimStart().StartsWith("--", StringComparison.Ordinal)) first--;
      string result = string.Join("\r\n", lines.Take(first)).TrimEnd() + "\r\n";
      if (result.Contains("QUADETIX", StringComparison.Ordinal)) return content;
      return result;
    }
    private static string StripBetween(string content, string begin, string end, bool consumeLeadingNewline) {
      if (!content.Contains(begin, StringComparison.Ordinal)) return content;
      // The lazy match pairs each begin with the nearest following end. A begin with no end does
      // not match and stays. One trailing newline goes with the block, and a consumed leading one
      // is given back when text follows the block, so the lines around it stay apart.
      string pattern = (consumeLeadingNewline ? @"(\r?\n?)" : "()") + Regex.Escape(begin) + @"(?s).*?" + Regex.Escape(end) + @"\r?\n?";
      return Regex.Replace(content, pattern, m => m.Index + m.Length < content.Length ? m.Groups[1].Value : "");
    }
    public static string Strip(string content, string key) => key switch {
      "device_init" => StripDeviceInit(content),
      "keybinds" => StripBetween(content, "-- QUADETIX-KEYBINDS-BEGIN", "-- QUADETIX-KEYBINDS-END", consumeLeadingNewline: false),
      "overlay_export_chain" => StripBetween(content, "--[[ F14BU_QUADETIX BEGIN EXPORT BLOCK ]]", "--[[ F14BU_QUADETIX END EXPORT BLOCK ]]", consumeLeadingNewline: true),
      _ => content
    };
    /// <summary>
    /// True when QUADETIX text survives both the generic strip and the keyed strip.
    /// </summary>
    public static bool HasUnknownRemnant(string content, string key) =>
      Strip(LuaMerge.StripBlock(content), key).Contains("QUADETIX", StringComparison.OrdinalIgnoreCase);
  }
}

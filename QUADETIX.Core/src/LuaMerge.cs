using System.Text;
using System.Text.RegularExpressions;

namespace QUADETIX.Core;

/// <summary>Writes Lua files and edits the fenced block and single settings inside them.</summary>
/// <remarks>
/// Every block we insert is fenced, so it can be located, replaced and removed
/// cleanly without touching the rest of the file.
/// </remarks>
public static class LuaMerge
{
    public const string Begin = "-- <<< F14BU_QUADETIX BLOCK BEGIN -- do not hand-edit >>>";
    public const string End = "-- <<< F14BU_QUADETIX BLOCK END >>>";

    // Explicit UTF-8 *without* a byte-order mark.
    private static readonly UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false);

    public static void WriteLua(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Written without a BOM so the file starts with the Lua text itself.
        File.WriteAllText(path, text, Utf8NoBom);
    }

    /// <summary>Removes any existing fenced block.</summary>
    public static string StripBlock(string content)
    {
        // An optional line break on each side is consumed with the block, so a strip after an
        // append returns the original text. A block with more text after it gives the line break
        // before it back, so the lines on either side stay apart. The lazy match stops at the
        // first End, so each of several blocks is removed separately.
        var pattern = @"(\r?\n?)" + Regex.Escape(Begin) + @"(?s).*?" + Regex.Escape(End) + @"\r?\n?";
        return Regex.Replace(content, pattern, m => m.Index + m.Length < content.Length ? m.Groups[1].Value : "");
    }

    public static bool HasBlock(string content) => content.Contains(Begin, StringComparison.Ordinal);

    /// <summary>Appends a fenced block, replacing a previous one rather than duplicating it.</summary>
    public static string AppendBlock(string content, string body)
    {
        var stripped = StripBlock(content);
        // Example: "x" with body "a\n" becomes "x\r\n<Begin>\r\na\r\n<End>\r\n", and StripBlock
        // turns that back into "x".
        return stripped + "\r\n" + Begin + "\r\n" + body.TrimEnd()
               + "\r\n" + End + "\r\n";
    }

    /// <summary>
    /// Changes one setting's value in deployed Lua. The setting must already be
    /// somewhere in the file -- we never invent one.
    /// </summary>
    public static string ApplySetting(string content, string luaKey, string luaValue)
    {
        // Matches:  DEV_timeCheckStep = 0.5,
        // in either  local DEV_timeCheckStep = 0.5,   or a bare assignment
        var re = new Regex(@"(?m)^([ \t]*(?:local[ \t]+)?" + Regex.Escape(luaKey) + @"[ \t]*=[ \t]*)[^\r\n]*?([ \t]*,)?([ \t]*--[^\r\n]*)?(?=\r?$)");
        // Only the first matching assignment is changed.
        var m = re.Match(content);
        if (!m.Success) { Log.Warn($"setting '{luaKey}' not found in deployed Lua -- left unchanged"); return content; }
        // Group 1 keeps indentation, "local" and "key =", and group 2 keeps a trailing comma. The
        // old comment is replaced. luaValue goes in verbatim, so Lua strings must arrive already
        // quoted. Example: "  x = 0.5, -- old" with "1" becomes "  x = 1,  -- set by the QUADETIX
        // tray".
        var replacement = m.Groups[1].Value + luaValue + m.Groups[2].Value + "  -- set by the QUADETIX tray";
        return content.Remove(m.Index, m.Length).Insert(m.Index, replacement);
    }
}

using System.Text.Json.Serialization;

namespace QUADETIX.Core;

/// <summary>
/// Parsed release metadata from an update check.
/// </summary>
/// <param name="Version">Release version (e.g. "3.1.1").</param>
/// <param name="Notes">Release notes text.</param>
/// <param name="DownloadUrl">
/// Download URL for the platform-specific installer.
/// </param>
/// <param name="HtmlUrl">Release page URL — useful as a fallback "view on GitHub" link.</param>
/// <param name="IsNewer">
/// True when the release is newer than the running version.
/// </param>
/// <param name="IsPreRelease">True when the release is marked as a pre-release.</param>
public sealed record UpdateInfo(
    string Version,
    string Notes,
    string DownloadUrl,
    string HtmlUrl,
    bool IsNewer,
    bool IsPreRelease = false);

/// <summary>Result of an update check.</summary>
public sealed record UpdateResult(
    UpdateStatus Status,
    UpdateInfo? Info,
    string Detail);

/// <summary>Compares the dotted release versions the updater and the single-instance check meet.</summary>
public static class UpdateChecker
{
    /// <summary>
    /// Above 0 when <paramref name="a"/> is the newer version, below 0 when older, 0 when equal.
    /// Parts compare as numbers and a missing part counts as 0, so "2.1" equals "2.1.0.0".
    /// </summary>
    public static int CompareVersions(string a, string b)
    {
        var x = a.Split('.');
        var y = b.Split('.');
        for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            int c = Part(x, i).CompareTo(Part(y, i));
            if (c != 0) return c;
        }
        return 0;
    }

    /// <summary>The leading digits of one part; a part without any reads as 0.</summary>
    static long Part(string[] parts, int i) =>
        i < parts.Length && long.TryParse(new string(parts[i].Trim().TakeWhile(char.IsDigit).ToArray()), out var n) ? n : 0;
}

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

namespace QUADETIX.Core;

/// <summary>
/// Build identity baked in at compile time: the version, the build id and the
/// repository the updater checks for new releases.
/// </summary>
public static class BuildInfo
{
    public const string Version = "2.1.0";
    /// <summary>
    /// Constants are inlined into referencing assemblies at compile time, so rebuild those after
    /// changing these.
    /// </summary>
    public const string BuildId = "PUBLIC-2.1.0";
    public const string TesterTag = "";
    public const string GitHubOwner = "example-owner";
    public const string GitHubRepo = "F14BU-HMD";
}

/// <summary>The running app's version and build id, under the names the log and stamp lines use.</summary>
public static class Version
{
    public const string App = BuildInfo.Version;
    public const string Build = BuildInfo.BuildId;
}

using QUADETIX.Core;

namespace QUADETIX.Tray;

/// <summary>The names the tray shows for itself: product name, version and build.</summary>
internal static class AppInfo
{
    public const string AppName = AppInstall.ProductName;
    public const string Version = BuildInfo.Version;
    public const string BuildStamp = BuildInfo.BuildId;
}

/// <summary>
/// What the .NET 6+ WinForms SDK generates for Program.Main; net48 has to be told the same by hand.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

using System.ComponentModel;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace QUADETIX.Core;

/// <summary>
/// Keeps one stable, local copy of the app on disk and offers a Start Menu shortcut.
/// Nothing here ever touches Program Files or asks for elevation.
/// </summary>
public static class AppInstall
{
    /// <summary>
    /// This name is also the shortcut file name. When it changes, add the old name to
    /// FormerProductNames, or shortcuts under the old name stay behind.
    /// </summary>
    public const string ProductName = "F-14B(U) Fictional HMD";

    private static readonly string[] FormerProductNames =
    {
        "F-14B(U) QUADETIX",
        "F-14B(U) Fictional QUADETIX",
    };

    /// <summary>Executable names of earlier builds. Only ever inside AppDir.</summary>
    private static readonly string[] FormerExeNames = { "QUADETIX.exe" };

    /// <summary>Whole install folders from renamed products. Vendor-scoped, so never a shared root.</summary>
    private static readonly string[] FormerAppDirNames = { "QUADETIX" };

    /// <summary>
    /// Value names under the per-user Run key that earlier builds wrote; they are removed, never
    /// rewritten.
    /// </summary>
    private static readonly string[] FormerRunValueNames = { "ValtaTo.QUADETIX" };

    private const string ExeName = "HMD.exe";
    public const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    public const string RunValueName = "ValtaTo.HMD";

    /// <summary>For tests; redirects the install folder.</summary>
    public static string? RootOverride { get; set; }

    /// <summary>
    /// Only the LocalApplicationData part is replaced by RootOverride. For example, a root of C:\t
    /// gives C:\t\Programs\ValtaTo.
    /// </summary>
    private static string ProgramsRoot =>
        Path.Combine(
            RootOverride ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs",
            "ValtaTo");

    public static string AppDir => Path.Combine(ProgramsRoot, "HMD");

    /// <summary>Folders other names lived in, which should not linger once we are installed here.</summary>
    public static IReadOnlyList<string> FormerInstallPaths()
    {
        var list = new List<string>();
        foreach (var exe in FormerExeNames)
        {
            var p = Path.Combine(AppDir, exe);
            // A former exe name equal to the current one (ignoring case) is skipped, so cleanup
            // can never delete the installed exe.
            if (!string.Equals(p, InstalledExe, StringComparison.OrdinalIgnoreCase))
            {
                list.Add(p);
            }
        }
        foreach (var dir in FormerAppDirNames)
        {
            var p = Path.Combine(ProgramsRoot, dir);
            // The same guard for folders: the current AppDir is never listed as a former install.
            if (!string.Equals(p, AppDir, StringComparison.OrdinalIgnoreCase))
            {
                list.Add(p);
            }
        }
        return list;
    }

    public static string InstalledExe => Path.Combine(AppDir, ExeName);

    public static string StartMenuLink =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
            "Programs",
            ProductName + ".lnk");

    public static string DesktopLink =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            ProductName + ".lnk");

    /// <summary>Shortcuts under the old product name, which point at an exe that no longer exists here.</summary>
    private static void RemoveFormerShortcuts()
    {
        foreach (var old in FormerProductNames)
        {
            foreach (var dir in new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs"),
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            })
            {
                var link = Path.Combine(dir, old + ".lnk");
                try
                {
                    if (File.Exists(link))
                    {
                        File.Delete(link);
                        Log.Info("removed old-name shortcut: " + link);
                    }
                }
                catch (Exception e)
                {
                    Log.Warn("could not remove " + link + ": " + e.Message);
                }
            }
        }
    }

    /// <summary>
    /// Only what a previous build of this product left in its own install folders. Writing a new name
    /// never removes the old one, so without this every release leaves a copy behind.
    /// </summary>
    public static void RemoveFormerInstalls()
    {
        foreach (var folder in FormerInstallPaths())
        {
            try
            {
                // Entries from FormerExeNames are single files and entries from FormerAppDirNames
                // are folders, so both shapes are handled.
                if (Directory.Exists(folder))
                {
                    foreach (var f in Directory.EnumerateFiles(folder))
                    {
                        var name = Path.GetFileName(f);
                        // Only .exe and .old files are removed. Any other file keeps the folder
                        // non-empty, and the folder is then left in place.
                        if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
                            name.EndsWith(".old", StringComparison.OrdinalIgnoreCase))
                        {
                            DeleteOrScheduleFile(f);
                        }
                    }
                    try
                    {
                        // A file scheduled for deletion at reboot still counts as an entry, so the
                        // folder goes on a later run after the restart.
                        if (!Directory.EnumerateFileSystemEntries(folder).Any())
                        {
                            Directory.Delete(folder);
                            Log.Info("removed the previous install folder: " + folder);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Warn("left " + folder + " in place: " + e.Message);
                    }
                }
                else if (File.Exists(folder))
                {
                    DeleteOrScheduleFile(folder);
                }
            }
            catch (Exception e)
            {
                Log.Warn("could not clear " + folder + ": " + e.Message);
            }
        }
        RemoveFormerRunValues();
    }

    /// <summary>
    /// A renamed exe can still be running, so an immediate delete may fail; when it cannot be removed
    /// now it is removed at the next restart instead.
    /// </summary>
    private static void DeleteOrScheduleFile(string path)
    {
        try
        {
            File.Delete(path);
            Log.Info("removed a previous install: " + path);
        }
        catch (Exception immediate)
        {
            try
            {
                // A null destination with the delay flag asks Windows to delete the file at the
                // next restart. A refusal comes back as false, and is thrown to the catch below.
                if (!MoveFileEx(path, null, MOVEFILE_DELAY_UNTIL_REBOOT)) throw new Win32Exception();
                Log.Info(
                    "previous install in use (" + immediate.GetType().Name +
                    "); scheduled for deletion on reboot: " + path);
            }
            catch (Exception scheduled)
            {
                Log.Warn("could not remove " + path + ": " + scheduled.Message);
            }
        }
    }

    public static void RemoveFormerRunValues()
    {
        // With the install folder redirected, the real per-user Run key is left untouched.
        if (RootOverride is not null)
        {
            return;
        }

        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
            if (key is null)
            {
                return;
            }
            foreach (var name in FormerRunValueNames)
            {
                // The check is there only so that the log line appears when a value was actually
                // present.
                if (key.GetValue(name) is not null)
                {
                    key.DeleteValue(name, throwOnMissingValue: false);
                    Log.Info("removed the old autostart entry: " + name);
                }
            }
        }
        catch (Exception e)
        {
            Log.Warn("could not clear the old autostart entry: " + e.Message);
        }
    }

    /// <summary>True when this process is running from the installed copy.</summary>
    public static bool RunningFromInstalledCopy()
    {
        var here = Environment.ProcessPath;
        // Both paths are made full and compared ignoring case. An unknown process path counts as
        // not installed.
        return !string.IsNullOrEmpty(here)
            && string.Equals(Path.GetFullPath(here!), Path.GetFullPath(InstalledExe), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Copies this exe to the permanent location and points the shortcut at it.
    /// </summary>
    public static string? InstallSelf(bool desktopShortcut = true)
    {
        try
        {
            var here = Environment.ProcessPath;
            if (string.IsNullOrEmpty(here))
            {
                return null;
            }
            // Created before the copy, because File.Copy does not create folders.
            Directory.CreateDirectory(AppDir);

            // When already running from the installed copy, nothing is copied; shortcuts and
            // cleanup still run.
            if (!RunningFromInstalledCopy())
            {
                if (File.Exists(InstalledExe))
                {
                    // A loaded exe cannot be overwritten but can be moved aside.
                    var backup = InstalledExe + ".old";
                    try
                    {
                        // File.Move throws when the destination exists, so the previous .old must
                        // go first.
                        if (File.Exists(backup))
                        {
                            File.Delete(backup);
                        }
                    }
                    catch { }
                    try
                    {
                        File.Move(InstalledExe, backup);
                    }
                    catch (Exception e)
                    {
                        Log.Warn("could not move the previous exe aside: " + e.Message);
                    }
                }
                // If moving aside failed, this copy still tries to overwrite in place and throws
                // if the exe is loaded.
                File.Copy(here!, InstalledExe, overwrite: true);
                Log.Info("app installed to " + InstalledExe);
            }

            // Repoint at the current name on every install.
            RemoveFormerShortcuts();
            CreateShortcut(StartMenuLink, InstalledExe, "Open the F-14B(U) Fictional HMD helmet display settings");
            if (desktopShortcut)
            {
                CreateShortcut(DesktopLink, InstalledExe, "Open the F-14B(U) Fictional HMD helmet display settings");
            }
            // Runs after the new exe is in place, so a failed copy leaves the earlier installs
            // untouched.
            RemoveFormerInstalls();
            return InstalledExe;
        }
        catch (Exception e)
        {
            Log.Error("could not install the app to a permanent location", e);
            return null;
        }
    }

    public static void RemoveSelf()
    {
        foreach (var link in new[] { StartMenuLink, DesktopLink })
        {
            try
            {
                if (File.Exists(link))
                {
                    File.Delete(link);
                    Log.Info("removed shortcut: " + link);
                }
            }
            catch (Exception e)
            {
                Log.Warn("could not remove " + link + ": " + e.Message);
            }
        }

        // Old-name shortcuts and earlier copies are removed as well, so uninstalling leaves none
        // of them behind.
        RemoveFormerShortcuts();
        RemoveFormerInstalls();

        try
        {
            if (File.Exists(InstalledExe))
            {
                // We cannot delete our own running exe; schedule it for next boot.
                if (RunningFromInstalledCopy())
                {
                    if (MoveFileEx(InstalledExe, null, MOVEFILE_DELAY_UNTIL_REBOOT))
                        Log.Info("installed exe scheduled for deletion on reboot (it is running now)");
                    else
                        Log.Warn("could not schedule the installed exe for deletion on reboot: " + new Win32Exception().Message);
                }
                else
                {
                    File.Delete(InstalledExe);
                    Log.Info("installed exe deleted");
                }
            }
            // The .old left by InstallSelf. If that exe is still running, the delete throws and is
            // only logged.
            var stale = InstalledExe + ".old";
            if (File.Exists(stale))
            {
                File.Delete(stale);
            }
        }
        catch (Exception e)
        {
            Log.Warn("could not remove the installed exe: " + e.Message);
        }
    }

    /// <summary>WScript.Shell via late binding, so no extra COM reference is needed.</summary>
    private static void CreateShortcut(string linkPath, string target, string description)
    {
        try
        {
            // Null when the ProgID is not registered on this machine.
            var t = Type.GetTypeFromProgID("WScript.Shell");
            if (t is null)
            {
                Log.Warn("WScript.Shell unavailable; no shortcut created");
                return;
            }
            // The Start Menu Programs folder may not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(linkPath)!);

            var shell = Activator.CreateInstance(t)!;
            // The shortcut exists only in memory until Save is invoked.
            var link = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { linkPath })!;
            var linkType = link.GetType();
            void Set(string prop, object? value) =>
                linkType.InvokeMember(prop, BindingFlags.SetProperty, null, link, new[] { value });
            Set("TargetPath", target);
            Set("WorkingDirectory", Path.GetDirectoryName(target));
            Set("Description", description);
            // ",0" selects the first icon embedded in the exe.
            Set("IconLocation", target + ",0");
            linkType.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
            Log.Info("shortcut created: " + linkPath);
        }
        catch (Exception e)
        {
            Log.Warn("could not create " + linkPath + ": " + e.Message);
        }
    }

    /// <summary>
    /// Win32 flag value for MoveFileEx.
    /// </summary>
    private const int MOVEFILE_DELAY_UNTIL_REBOOT = 0x4;

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool MoveFileEx(string existing, string? newName, int flags);
}

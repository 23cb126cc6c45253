/*
 * Tests of app-wide helpers inside the Sandbox fixture, which supplies Paths, Config, Root and
 * Write: drift prompts, the diagnostics bundle, licence key rejection, revocation list signatures,
 * folder discovery, data-home migration, single-instance start and version comparison.
 */
using System.Diagnostics;
using System.IO.Compression;

namespace QUADETIX.Tests;

public class AppTests : Sandbox
{
    [Fact]
    public void AssessDrift_PromptsOnceForAVersionDriftOrOurFilesWithoutALedger()
    {
        // A deployed "2.0.0" against app "2.1.0" with our files present is version drift.
        Assert.Equal(DriftKind.VersionDrift, OverlayInstaller.AssessDrift("2.0.0", true, "2.1.0", null).Kind);
        // Our files on disk with no ledger version give NoLedger even after an earlier prompt for
        // another version.
        Assert.Equal(DriftKind.NoLedger, OverlayInstaller.AssessDrift(null, true, "2.1.0", "2.0.0").Kind);
        // No ledger and none of our files: nothing to say.
        Assert.Equal(DriftKind.None, OverlayInstaller.AssessDrift(null, false, "2.1.0", null).Kind);
        Assert.Equal(DriftKind.None, OverlayInstaller.AssessDrift("2.1.0", true, "2.1.0", null).Kind);
        // Drift exists, but the last prompt was for "2.1.0", the app's version, so it is not asked
        // again.
        Assert.False(OverlayInstaller.AssessDrift("2.0.0", true, "2.1.0", "2.1.0").ShouldPrompt);
    }

    [Fact]
    public void DiagnosticsBundle_HoldsTheSummaryAndTheInstallerLog()
    {
        // Installs first so the bundle has an installer log and a deployed layer to describe.
        Assert.True(new OverlayInstaller(Paths, Config).Install().Ok);
        Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));

        var bundle = Diagnostics.Build(Paths);
        try
        {
            using var zip = ZipFile.OpenRead(bundle);
            Assert.NotNull(zip.GetEntry("installer/quadetix-installer.log"));
            using var reader = new StreamReader(zip.GetEntry("summary.txt")!.Open());
            var summary = reader.ReadToEnd();
            Assert.Contains("deployed vs app: MATCH", summary);
            // The doubled backslash matches one literal backslash, and " +" allows any run of
            // spaces before the size.
            Assert.Matches(@"bin-mt\\version.dll +330 bytes", summary);
            Assert.Contains("feed chained in Export.lua : YES", summary);
            // The bundle summary includes the implicit layer chain with our layer marked.
            Assert.Contains("<-- ours", summary);
        }
        finally { File.Delete(bundle); }
    }

    [Fact]
    public void Licence_RefusesEachBadKeyWithItsReasonAndStoresNothing()
    {
        // Each bad key must be refused with a reason starting as given; four base64 characters
        // decode to 3 bytes, hence that length in the message.
        var cases = new (string Key, string Why)[]
        {
            ("  ", "the key is empty"),
            ("ABC.xyz", "that does not look like a licence key"),
            (Licence.Prefix + "@@@@", "the key is damaged"),
            (Licence.Prefix + "AAAA", "the key is the wrong length (3 bytes)"),
        };
        foreach (var (key, why) in cases)
        {
            Assert.False(Licence.Install(key, out var reason));
            Assert.StartsWith(why, reason);
        }
        // Well formed, signed by nobody: refused whether or not the runtime can check the signature.
        Assert.False(Licence.Install(Licence.Prefix + new string('A', 128), out var unsigned));
        // Either reason is accepted, since whether the signature can be checked depends on the
        // runtime.
        Assert.Matches("^(this key was not issued by the author|the key could not be checked)", unsigned);
        // A refused key writes no licence file and leaves nothing for Load to find.
        Assert.False(File.Exists(Licence.Path));
        Assert.Null(Licence.Load());
    }

    [Fact]
    public void Revocation_AListNotSignedByTheAuthorIsNoStatement()
    {
        // The payload is base64 with padding trimmed; the signature is 64 bytes the author never
        // signed.
        var payload = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("ABC-1\n")).TrimEnd('=');
        var signature = Convert.ToBase64String(new byte[64]).TrimEnd('=');

        // Evaluate returns null, no statement, for an unsigned list.
        Assert.Null(Revocation.Evaluate($"JHMCSREV1.{payload}.{signature}", "ABC-1"));
        // A different prefix is also no statement.
        Assert.Null(Revocation.Evaluate($"OTHER.{payload}.{signature}", "ABC-1"));
    }

    [Fact]
    public void Discover_FindsTheInstallFromDcsLogAndNormalisesFoldersBelow()
    {
        // A log line naming the game exe under BinDir is the only clue Discover gets for the
        // install folder.
        Write(Path.Combine(Paths.LogsDir, "dcs.log"),
            "2026-01-01 INFO EDCORE: Command line: \"" + Path.Combine(Paths.BinDir, "DCS.exe").Replace('/', '\\') + "\" -w DCS\n");

        var found = DcsPaths.Discover();

        Assert.Equal(Paths.SavedGamesDir, found.SavedGamesDir);
        // Separators are unified because the logged path uses backslashes.
        Assert.Equal(Paths.InstallDir, found.InstallDir.Replace('\\', '/'));
        // Normalising climbs from a deep cockpit folder to the install folder; the next two climb
        // from Logs or descend from the parent of the saved-games folder.
        Assert.Equal(Paths.InstallDir, DcsPaths.NormaliseInstallDir(Paths.F14BuCockpit));
        Assert.Equal(Paths.SavedGamesDir, DcsPaths.NormaliseSavedGamesDir(Paths.LogsDir));
        Assert.Equal(Paths.SavedGamesDir, DcsPaths.NormaliseSavedGamesDir(Path.GetDirectoryName(Paths.SavedGamesDir)));
    }

    [Fact]
    public void MigrateDataHome_MovesOurNamesAndLeavesAnExistingOne()
    {
        var old = Path.Combine(Root, "roaming");
        var now = Path.Combine(Root, "local");
        Write(Path.Combine(old, "config.json"), "old config");
        Write(Path.Combine(old, "licence.key"), "old key");
        Write(Path.Combine(old, "backup", "install.json"), "{}");
        Write(Path.Combine(old, "someone-else.txt"), "not ours");
        Write(Path.Combine(now, "licence.key"), "new key");

        // Only known names move; an existing name in the new home is left and reported, and
        // foreign files stay.
        var report = Log.MigrateDataHome(old, now);

        Assert.Equal(new[] { "config.json", "backup" }, report.Moved);
        Assert.StartsWith("licence.key", Assert.Single(report.LeftBehind));
        Assert.Equal("new key", File.ReadAllText(Path.Combine(now, "licence.key")));
        Assert.True(File.Exists(Path.Combine(now, "backup", "install.json")));
        Assert.True(File.Exists(Path.Combine(old, "someone-else.txt")));

        // A later start leaves the migrated folder alone, even once the newer copy is gone.
        File.Delete(Path.Combine(now, "licence.key"));
        Assert.Empty(Log.MigrateDataHome(old, now).Moved);
        Assert.False(File.Exists(Path.Combine(now, "licence.key")));
    }

    [Fact]
    public void SingleInstance_FirstCopyRunsAndVersionsCompareAsNumbers()
    {
        // A unique suffix keeps this test's single-instance name apart from a running tray; it is
        // released and reset in finally.
        SingleInstance.NameSuffixOverride = Guid.NewGuid().ToString("N");
        try
        {
            // An empty process list means no other copy to take over from.
            Assert.Equal(TakeOverOutcome.FirstInstance,
                SingleInstance.TryTakeOver(TimeSpan.FromSeconds(1), () => Array.Empty<Process>()));
        }
        finally
        {
            SingleInstance.Release();
            SingleInstance.NameSuffixOverride = null;
        }
        // Compared by number, so 10 beats 9; a longer version with an extra component is higher,
        // and trailing zeros are ignored.
        Assert.True(UpdateChecker.CompareVersions("2.10.0", "2.9.1") > 0);
        Assert.True(UpdateChecker.CompareVersions("2.1.0", "2.1.0.1") < 0);
        Assert.Equal(0, UpdateChecker.CompareVersions("2.1", "2.1.0.0"));
    }
}

/*
 * Runs the cleanup services against in-memory fakes and then checks the state left in those fakes.
 * Leftover deletion archives folders into a recovery vault backed by temp folders, and removes
 * services through the process runner. Product cleaners detect an install or its remnants from
 * seeded registry keys and file paths, then either run the uninstaller they found or clean up the
 * residues. Assertions read recorded command lines, remaining keys and remaining paths back from
 * the fakes.
 */
using Microsoft.Win32;
using Synolin.Uninstaller.Domain;
using Synolin.Uninstaller.Domain.Cleaners;
using Synolin.Uninstaller.Domain.DeepScan;
using Synolin.Uninstaller.Domain.Models;
using Synolin.Uninstaller.Infrastructure;

namespace Synolin.Uninstaller.Tests;

public class CleanerTests
{
    /// <summary>
    /// A Progress with no handler, so messages the cleaners report are dropped.
    /// </summary>
    static readonly IProgress<string> Log = new Progress<string>();

    [Fact]
    public async Task LeftoverCleanupArchivesFilesAndDeletesServices()
    {
        var runner = new FakeRunner();
        // Only this exact command line gets a nonzero exit code; the fake answers 0 to every other
        // command, so AbcdSvc succeeds and BadSvc fails.
        runner.ExitCodes["sc.exe delete \"BadSvc\""] = 5;
        var store = Directory.CreateTempSubdirectory().FullName;
        var folder = Directory.CreateTempSubdirectory().FullName;
        var data = Directory.CreateDirectory(Path.Combine(folder, "Abcd Viewer")).FullName;
        // The vault's store delegate ignores both arguments and always returns the temp store, so
        // archived folders land there.
        var service = new LeftoverCleanerService(new FakeRegistry(), new RecoveryVault((_, _) => store), runner);

        var summary = await service.DeleteAsync("Abcd Viewer",
        [
            new LeftoverItem { Kind = LeftoverKind.Directory, PathOrKey = data },
            new LeftoverItem { Kind = LeftoverKind.Directory, PathOrKey = Path.GetPathRoot(folder)! },
            new LeftoverItem { Kind = LeftoverKind.Service, PathOrKey = "AbcdSvc" },
            new LeftoverItem { Kind = LeftoverKind.Service, PathOrKey = "BadSvc" },
            new LeftoverItem { Kind = LeftoverKind.RegistryKey, PathOrKey = @"HKLM\SOFTWARE\Microsoft" },
        ]);

        // Trace of the counts: the app folder and AbcdSvc are deleted (2); the volume root, BadSvc
        // with its nonzero exit and the shared HKLM Microsoft key fail (3); nothing is scheduled
        // for reboot.
        Assert.Equal((2, 0, 3), (summary.DeletedCount, summary.ScheduledRebootCount, summary.FailedCount));
        Assert.False(Directory.Exists(data));
        // The fake records the file name and arguments joined by one space, so the service name
        // appears quoted exactly as sc.exe received it.
        Assert.Contains("sc.exe delete \"AbcdSvc\"", runner.Runs);
    }

    [Fact]
    public async Task WpsDetectionFindsTheUninstallerAndRunsIt()
    {
        var files = new FakeFiles();
        var registry = new FakeRegistry();
        var runner = new FakeRunner();
        var cleaner = new WpsCleaner(runner, registry, files);
        // With no keys or paths seeded, detection reports nothing and the official uninstall
        // returns false.
        Assert.Equal(DetectionStatus.NotDetected, (await cleaner.DetectAsync()).Status);
        Assert.False(await cleaner.UninstallOfficialAsync(Log));

        // A leftover service key alone, with no install folder, is classed as RemnantsOnly.
        registry.Keys.Add(@"LocalMachine\SYSTEM\CurrentControlSet\Services\wpscloudsvr");
        Assert.Equal(DetectionStatus.RemnantsOnly, (await cleaner.DetectAsync()).Status);

        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Kingsoft", "WPS Office");
        var uninstaller = Path.Combine(folder, "12.1", "uninst.exe");
        // Seeding the install folder plus an uninstaller under a version subfolder turns the
        // result into Installed, with that file as the uninstaller path.
        files.Paths.UnionWith([folder, uninstaller]);
        var found = await cleaner.DetectAsync();
        Assert.Equal((DetectionStatus.Installed, uninstaller), (found.Status, found.UninstallerPath));
        Assert.Equal(["wpscloudsvr"], found.FoundServices);
        Assert.True(await cleaner.UninstallOfficialAsync(Log));
        // The uninstaller runs with empty arguments, so the fake's trimmed line is just its path.
        Assert.Equal(uninstaller, runner.Runs[^1]);
    }

    [Fact]
    public async Task AntivirusResiduesAreFoundAndRemoved()
    {
        var files = new FakeFiles();
        var registry = new FakeRegistry();
        var runner = new FakeRunner();
        var cleaner = new HuorongCleaner(runner, registry, files);
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Huorong");
        files.Paths.Add(folder);
        // The fake stores keys under the RegistryHive enum name, while the cleaner reports found
        // keys with the HKCU abbreviation.
        registry.Keys.UnionWith([@"CurrentUser\Software\Huorong", @"LocalMachine\SYSTEM\CurrentControlSet\Services\HipsDaemon"]);

        var found = await cleaner.DetectAsync();
        Assert.Equal(DetectionStatus.RemnantsOnly, found.Status);
        Assert.Equal([folder], found.FoundPaths);
        Assert.Equal([@"HKCU\Software\Huorong"], found.FoundRegistryKeys);
        Assert.Equal(["HipsDaemon"], found.FoundServices);

        // Cleanup must remove the folder from the fake's path set, delete the service through
        // sc.exe and remove the user key.
        Assert.True(await cleaner.CleanupResidualsAsync(Log));
        Assert.Contains("sc.exe delete \"HipsDaemon\"", runner.Runs);
        Assert.Empty(files.Paths);
        Assert.DoesNotContain(@"CurrentUser\Software\Huorong", registry.Keys);
    }

    [Fact]
    public void MatchedAntivirusEntriesKeepTheirOwnUninstaller()
    {
        var uninstaller = Path.Combine(Path.GetTempPath(), "Huorong", "unins000.exe");
        // Builds an entry whose uninstall string is the quoted file, and returns just the resolved
        // file name, or null when no interactive command is resolved.
        string? Command(RegistryHive hive, TargetApp? matched, string file) => RegisteredProductCleaner.InteractiveCommand(new InstalledProgram
        {
            DisplayName = "Huorong Internet Security", UninstallString = $"\"{file}\"", RegistryHive = hive, MatchedTargetApp = matched
        })?.FileName;

        // The uninstaller is kept only when the entry is in LocalMachine, has a matched target app
        // and points at the expected file; each null case breaks exactly one of these, and the
        // last one changes only the file name.
        Assert.Equal(uninstaller, Command(RegistryHive.LocalMachine, TargetApp.Huorong, uninstaller));
        Assert.Null(Command(RegistryHive.LocalMachine, null, uninstaller));
        Assert.Null(Command(RegistryHive.CurrentUser, TargetApp.Huorong, uninstaller));
        Assert.Null(Command(RegistryHive.LocalMachine, TargetApp.Huorong, Path.Combine(Path.GetTempPath(), "setup.exe")));
    }
}

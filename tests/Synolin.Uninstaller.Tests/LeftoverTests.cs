/*
 * Runs LeftoverScannerEngine over a fake machine whose folders are real temp directories and whose
 * registry keys, shortcuts, Run values and services come from in-memory lists. Setup seeds an
 * installed program together with matching traces and a few decoys that must never be reported.
 * Found renders each result as "confidence kind path", with the temp root replaced by "~" so that
 * expectations don't depend on the random folder. Each scan scope and the protectInstalled option
 * are compared against the full expected list. The name-cleaning helpers the scanner relies on are
 * checked separately.
 */
using Microsoft.Win32;
using Synolin.Uninstaller.Domain.DeepScan;
using Synolin.Uninstaller.Domain.Models;

namespace Synolin.Uninstaller.Tests;

public class LeftoverTests
{
    /// <summary>A machine made of temp folders and a set of registry keys.</summary>
    sealed class Machine : IScanEnvironment
    {
        /// <summary>
        /// Each Machine gets its own temp root, so runs never see one another's folders.
        /// </summary>
        public readonly string Root = Directory.CreateTempSubdirectory().FullName;
        public readonly HashSet<string> Keys = new(StringComparer.OrdinalIgnoreCase);
        public List<ShortcutProbeResult> Shortcuts = [];
        public List<StartupValueProbe> Run = [];
        public List<ServiceProbe> Services = [];
        public string LocalAppData => Path.Combine(Root, "Local");
        public string RoamingAppData => Path.Combine(Root, "Roaming");
        public string ProgramData => Path.Combine(Root, "ProgramData");
        public string ProgramFiles => Path.Combine(Root, "Program Files");
        public string ProgramFilesX86 => "";
        public bool DirectoryExists(string path) => Directory.Exists(path);
        public bool FileExists(string path) => File.Exists(path);
        public IReadOnlyList<string> GetSubDirectories(string rootPath) => Directory.Exists(rootPath) ? Directory.GetDirectories(rootPath) : [];
        /// <summary>
        /// Every folder sizes to 1 byte, so size never decides what is reported.
        /// </summary>
        public long EstimateDirectorySize(string path) => 1;
        public IReadOnlyList<ShortcutProbeResult> GetKnownShortcuts() => Shortcuts;
        /// <summary>
        /// Keys carry their view as a suffix, so a key is found only in the view it was seeded
        /// with, such as the HKLM publisher key seeded under Registry32.
        /// </summary>
        public bool RegistryKeyExists(RegistryHive hive, string subKey, RegistryView view) => Keys.Contains($"{hive}\\{subKey}\\{view}");
        public IReadOnlyList<string> GetRegistrySubKeyNames(RegistryHive hive, string subKey, RegistryView view) => [];
        public IReadOnlyList<StartupValueProbe> GetRunValues() => Run;
        public IReadOnlyList<ServiceProbe> GetNonSystemServices() => Services;
        public IReadOnlyList<ScheduledTaskProbe> GetScheduledTasks() => [];
    }

    const string Own = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\AbcdViewer";

    static (Machine, InstalledProgram) Setup()
    {
        var machine = new Machine();
        // This folder equals InstallLocation, so it is the program's own install folder.
        var install = Directory.CreateDirectory(Path.Combine(machine.ProgramFiles, "Abcd Viewer")).FullName;
        Directory.CreateDirectory(Path.Combine(machine.LocalAppData, "Abcd Viewer"));
        // Nested under the publisher folder "Acme", which comes from the cleaned publisher name
        // "Acme, Ltd.".
        Directory.CreateDirectory(Path.Combine(machine.RoamingAppData, "Acme", "Abcd Viewer"));
        // A folder whose name only starts with the app name; it is expected at Medium confidence.
        // "Unrelated" must never appear.
        Directory.CreateDirectory(Path.Combine(machine.ProgramData, "Abcd Viewer Plugins"));
        Directory.CreateDirectory(Path.Combine(machine.ProgramData, "Unrelated"));
        // The program's own uninstall key, seeded in the Default view to match RegistrySubKey.
        machine.Keys.Add($"CurrentUser\\{Own}\\Default");
        machine.Keys.Add(@"LocalMachine\SOFTWARE\Acme\Abcd Viewer\Registry32");
        // The first shortcut matches by name, the second by a target inside the install folder,
        // and Other.lnk by neither, so it must not appear.
        machine.Shortcuts = [new(Path.Combine(machine.Root, "Abcd Viewer.lnk"), ""), new(Path.Combine(machine.Root, "Tool.lnk"), Path.Combine(install, "a.exe")), new(Path.Combine(machine.Root, "Other.lnk"), "")];
        // A Run command that points into the install folder; it is expected back as a
        // RegistryValue whose path is the HKCU Run key with the value name appended.
        machine.Run = [new(RegistryHive.CurrentUser, RegistryView.Default, @"Software\Microsoft\Windows\CurrentVersion\Run", "Abcd", $"\"{Path.Combine(install, "a.exe")}\" /tray")];
        // AbcdSvc's quoted image path lies inside the install folder; OtherSvc's doesn't, so it
        // must not appear.
        machine.Services = [new("AbcdSvc", $"\"{Path.Combine(install, "svc.exe")}\""), new("OtherSvc", Path.Combine(machine.Root, "svc.exe"))];
        return (machine, new InstalledProgram
        {
            DisplayName = "Abcd Viewer 2.1 x64", Publisher = "Acme, Ltd.", InstallLocation = install,
            RegistryHive = RegistryHive.CurrentUser, RegistrySubKey = Own
        });
    }

    /// <summary>
    /// Example: a PathOrKey of Root + @"\Local\Abcd Viewer" at High confidence becomes @"High
    /// Directory ~\Local\Abcd Viewer".
    /// </summary>
    static string[] Found(IReadOnlyList<LeftoverItem> items, string root) =>
        items.Select(i => $"{i.Confidence} {i.Kind} {i.PathOrKey.Replace(root, "~")}").ToArray();

    [Fact]
    public void DeepScanFindsFoldersKeysShortcutsAndStartupTraces()
    {
        var (machine, program) = Setup();
        var s = Path.DirectorySeparatorChar;
        // The default scope returns everything found: High items first, then the partly matching
        // ProgramData folder at Medium.
        Assert.Equal(new[]
        {
            $"High Directory ~{s}Local{s}Abcd Viewer", $"High Directory ~{s}Program Files{s}Abcd Viewer",
            $"High Directory ~{s}Roaming{s}Acme{s}Abcd Viewer", $"High Shortcut ~{s}Abcd Viewer.lnk", $"High Shortcut ~{s}Tool.lnk",
            $@"High RegistryKey HKCU\{Own}", @"High RegistryKey HKLM\SOFTWARE\Acme\Abcd Viewer",
            @"High RegistryValue HKCU\Software\Microsoft\Windows\CurrentVersion\Run\Abcd", "High Service AbcdSvc",
            $"Medium Directory ~{s}ProgramData{s}Abcd Viewer Plugins",
        }, Found(new LeftoverScannerEngine(machine).Scan(program), machine.Root));

        // Basic keeps only the install folder, the shortcuts and the program's own uninstall key.
        Assert.Equal(new[] { $"High Directory ~{s}Program Files{s}Abcd Viewer", $"High Shortcut ~{s}Abcd Viewer.lnk", $"High Shortcut ~{s}Tool.lnk", $@"High RegistryKey HKCU\{Own}" },
            Found(new LeftoverScannerEngine(machine).Scan(program, ScanScope.Basic), machine.Root));

        // Extended adds the AppData folders and the publisher key, but still omits the Run value,
        // the service and the Medium ProgramData folder.
        Assert.Equal(new[]
        {
            $"High Directory ~{s}Local{s}Abcd Viewer", $"High Directory ~{s}Program Files{s}Abcd Viewer",
            $"High Directory ~{s}Roaming{s}Acme{s}Abcd Viewer", $"High Shortcut ~{s}Abcd Viewer.lnk", $"High Shortcut ~{s}Tool.lnk",
            $@"High RegistryKey HKCU\{Own}", @"High RegistryKey HKLM\SOFTWARE\Acme\Abcd Viewer",
        }, Found(new LeftoverScannerEngine(machine).Scan(program, ScanScope.Extended), machine.Root));

        // With protectInstalled set, the install folder, shortcuts, own key, Run value and service
        // all drop out, and the remaining folders and publisher key are reported at Medium.
        Assert.Equal(new[] { $"Medium Directory ~{s}Local{s}Abcd Viewer", $"Medium Directory ~{s}ProgramData{s}Abcd Viewer Plugins", $"Medium Directory ~{s}Roaming{s}Acme{s}Abcd Viewer", @"Medium RegistryKey HKLM\SOFTWARE\Acme\Abcd Viewer" },
            Found(new LeftoverScannerEngine(machine).Scan(program, ScanScope.Deep, protectInstalled: true), machine.Root));

        program.IsSystemComponent = true;
        // A system component yields no leftovers at all.
        Assert.Empty(new LeftoverScannerEngine(machine).Scan(program));
    }

    [Fact]
    public void NamesLoseVersionsAndCompanySuffixes()
    {
        // The bitness tag and trailing version are removed; in the second case the trailing v3 and
        // x64 go while the inner "2" stays.
        Assert.Equal("Abcd Viewer", LeftoverScannerEngine.CleanDisplayName("Abcd Viewer (64-bit) 2.1"));
        Assert.Equal("Abcd 2 Viewer", LeftoverScannerEngine.CleanDisplayName("Abcd 2 Viewer v3 x64"));
        // The company suffix "Co., Ltd." and its comma are stripped.
        Assert.Equal("Acme", LeftoverScannerEngine.CleanPublisherName("Acme Co., Ltd."));
    }
}

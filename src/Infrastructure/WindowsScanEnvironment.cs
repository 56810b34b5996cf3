/*
 * Implements IScanEnvironment for the live machine, answering the deep scan's questions about
 * folders, shortcuts, Run values, services and scheduled tasks. File and registry existence checks
 * go through the injected managers, while subdirectory listing, shortcut walking and task reading
 * use System.IO directly. Each probe method builds a fresh list on every call and swallows
 * enumeration errors, so an unreadable location yields fewer or no results rather than an
 * exception. Services are paired with their ImagePath from the 64-bit registry view, and tasks
 * with the first Command element in their XML definition.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Xml.Linq;
using Synolin.Uninstaller.Domain.DeepScan;
using Microsoft.Win32;
using Environment = System.Environment;

namespace Synolin.Uninstaller.Infrastructure;

public class WindowsScanEnvironment : IScanEnvironment
{
    private readonly IRegistryManager _registryManager;
    private readonly IFileSystemManager _fileSystemManager;

    public WindowsScanEnvironment(IRegistryManager registryManager, IFileSystemManager fileSystemManager)
    {
        _registryManager = registryManager;
        _fileSystemManager = fileSystemManager;
    }

    /// <summary>
    /// These paths are read from Environment on each access, not cached; GetFolderPath returns an
    /// empty string when a folder is not available.
    /// </summary>
    public string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    public string RoamingAppData => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    public string ProgramData => Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
    public string ProgramFiles => Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
    public string ProgramFilesX86 => Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

    public bool DirectoryExists(string path) => _fileSystemManager.DirectoryExists(path);
    public bool FileExists(string path) => _fileSystemManager.FileExists(path);

    public IReadOnlyList<string> GetSubDirectories(string rootPath)
    {
        // This checks Directory.Exists directly instead of the file system manager; a blank or
        // missing root, or any error while listing, gives an empty list.
        if (string.IsNullOrWhiteSpace(rootPath) || !Directory.Exists(rootPath)) return [];
        try { return Directory.GetDirectories(rootPath); }
        catch { return []; }
    }

    public long EstimateDirectorySize(string path)
        => InstalledProgramsRepository.EstimateDirectorySizeKb(path, 4) * 1024L;

    public IReadOnlyList<ShortcutProbeResult> GetKnownShortcuts()
    {
        var result = new List<ShortcutProbeResult>();
        // The current user's and all users' desktop and Start Menu folders are probed; blank or
        // missing paths are dropped and case-insensitive duplicates removed, so no root is walked
        // twice.
        foreach (var root in new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu)
        }.Where(p => !string.IsNullOrWhiteSpace(p) && Directory.Exists(p)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // An error anywhere in one root's recursive walk abandons the rest of that root,
            // keeping the shortcuts already added, and moves on to the next root.
            try
            {
                foreach (var shortcut in Directory.EnumerateFiles(root, "*.lnk", SearchOption.AllDirectories))
                {
                    var target = ShortcutTargetResolver.ResolveTarget(shortcut);
                    result.Add(new ShortcutProbeResult(shortcut, target));
                }
            }
            catch { }
        }
        return result;
    }

    public bool RegistryKeyExists(RegistryHive hive, string subKey, RegistryView view) => _registryManager.KeyExists(hive, subKey, view);
    public IReadOnlyList<string> GetRegistrySubKeyNames(RegistryHive hive, string subKey, RegistryView view) => _registryManager.GetSubKeyNames(hive, subKey, view);

    public IReadOnlyList<StartupValueProbe> GetRunValues()
    {
        // The per-user Run key uses the default view, while the machine Run key is read in both
        // the 64-bit and 32-bit views so entries under either view are found.
        var roots = new[]
        {
            (RegistryHive.CurrentUser, RegistryView.Default, @"Software\Microsoft\Windows\CurrentVersion\Run"),
            (RegistryHive.LocalMachine, RegistryView.Registry64, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"),
            (RegistryHive.LocalMachine, RegistryView.Registry32, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run")
        };
        var values = new List<StartupValueProbe>();
        foreach (var (hive, view, subKey) in roots)
        {
            foreach (var name in _registryManager.GetValueNames(hive, subKey, view))
            {
                // The unnamed default value is skipped, and only non-blank string data becomes a
                // probe; other value types fail the as-cast and are dropped.
                if (string.IsNullOrEmpty(name)) continue;
                var command = _registryManager.GetValue(hive, subKey, name, view) as string;
                if (!string.IsNullOrWhiteSpace(command))
                    values.Add(new StartupValueProbe(hive, view, subKey, name, command));
            }
        }
        return values;
    }

    public IReadOnlyList<ServiceProbe> GetNonSystemServices()
    {
        var probes = new List<ServiceProbe>();
        // An exception from listing services or reading any one entry ends the loop early,
        // returning the probes gathered so far.
        try
        {
            foreach (var service in ServiceController.GetServices())
            {
                var imagePath = _registryManager.GetValue(RegistryHive.LocalMachine, $@"SYSTEM\CurrentControlSet\Services\{service.ServiceName}", "ImagePath", RegistryView.Registry64) as string;
                if (!string.IsNullOrWhiteSpace(imagePath))
                    probes.Add(new ServiceProbe(service.ServiceName, imagePath));
            }
        }
        catch { }
        return probes;
    }

    public IReadOnlyList<ScheduledTaskProbe> GetScheduledTasks()
    {
        var tasks = new List<ScheduledTaskProbe>();
        // Task definitions live as XML files under System32\Tasks, with subfolders mirroring the
        // task folder tree.
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "Tasks");
        if (!Directory.Exists(root)) return tasks;
        try
        {
            foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
            {
                // A leading backslash turns the relative path into a task path, e.g.
                // root\Vendor\Updater becomes \Vendor\Updater; anything under \Microsoft\ is
                // skipped.
                var taskPath = "\\" + Path.GetRelativePath(root, file);
                if (taskPath.StartsWith(@"\Microsoft\", StringComparison.OrdinalIgnoreCase)) continue;
                // Each file is parsed on its own, so a non-XML or unreadable file is skipped
                // without stopping the walk; matching on LocalName ignores the XML namespace.
                try
                {
                    var document = XDocument.Load(file);
                    var command = document.Descendants().FirstOrDefault(e => e.Name.LocalName == "Command")?.Value;
                    if (!string.IsNullOrWhiteSpace(command))
                        tasks.Add(new ScheduledTaskProbe(taskPath, command));
                }
                catch { }
            }
        }
        catch { }
        return tasks;
    }
}

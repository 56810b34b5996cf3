/*
 * Abstracts the machine a deep scan reads: well-known folder paths, file and directory probes, and
 * listings of shortcuts, registry keys, startup values, services and scheduled tasks.
 */
using System.Collections.Generic;
using Microsoft.Win32;

namespace Synolin.Uninstaller.Domain.DeepScan
{
    public interface IScanEnvironment
    {
        string LocalAppData { get; }
        string RoamingAppData { get; }
        string ProgramData { get; }
        string ProgramFiles { get; }
        string ProgramFilesX86 { get; }

        bool DirectoryExists(string path);
        bool FileExists(string path);
        IReadOnlyList<string> GetSubDirectories(string rootPath);
        long EstimateDirectorySize(string path);

        IReadOnlyList<ShortcutProbeResult> GetKnownShortcuts();

        /// <summary>
        /// Registry queries take an explicit RegistryView, so the 32-bit and 64-bit views can be
        /// probed separately.
        /// </summary>
        bool RegistryKeyExists(RegistryHive hive, string subKey, RegistryView view);
        IReadOnlyList<string> GetRegistrySubKeyNames(RegistryHive hive, string subKey, RegistryView view);
        IReadOnlyList<StartupValueProbe> GetRunValues();

        IReadOnlyList<ServiceProbe> GetNonSystemServices();
        IReadOnlyList<ScheduledTaskProbe> GetScheduledTasks();
    }
}

/*
 * Detects, uninstalls and scrubs one office suite, and can block its installers from running.
 * DetectAsync probes install folders, user-data folders, scheduled task files, service keys and
 * registry keys, then picks a DetectionStatus from what it found. UninstallOfficialAsync runs that
 * detection again to get the uninstaller path. CleanupResidualsAsync works in a fixed order: end
 * processes, remove services and tasks, delete folders and shortcuts, clear Explorer namespace
 * entries, repair file associations, delete registry trees, then notify the shell. The static name
 * tables are shared by these steps, so detection and cleanup match the same processes, ProgIDs and
 * extensions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Synolin.Uninstaller.Infrastructure;

namespace Synolin.Uninstaller.Domain.Cleaners;

/// <summary>
/// Keeps no state between calls beyond its injected services: each method reads the machine again,
/// which is why UninstallOfficialAsync calls DetectAsync itself.
/// </summary>
public class WpsCleaner : IAppCleaner
{
    private readonly IProcessRunner _processRunner;
    private readonly IRegistryManager _registryManager;
    private readonly IFileSystemManager _fileSystemManager;

    /// <summary>
    /// Process names passed to KillProcesses both before the official uninstaller starts and at the
    /// start of residual cleanup.
    /// </summary>
    private static readonly string[] WpsProcessNames =
    {
        "wps", "wpscenter", "wpscloudsvr", "ksolaunch", "wpsrenderer",
        "kappcenter", "wpsnotify", "wpspdf"
    };

    /// <summary>
    /// Case-insensitive prefixes that mark a registry class or association as belonging to the
    /// suite. They are used by the detection scan of HKCU Software\Classes, by IsWpsProgId and by
    /// the final class-key sweep.
    /// </summary>
    private static readonly string[] ProgIdPrefixes =
    {
        "KWPS.", "KET.", "KWPP.", "WPS.", "WPSPDF.", "KWPSPDF."
    };

    /// <summary>
    /// Maps each document extension to the ProgID written back into HKCR when its default points at
    /// a suite ProgID. The ignore-case comparer lets TryGetValue match ".DOCX" as ".docx".
    /// </summary>
    private static readonly Dictionary<string, string> OfficeProgIds = new(StringComparer.OrdinalIgnoreCase)
    {
        { ".doc", "Word.Document.8" },
        { ".docx", "Word.Document.12" },
        { ".docm", "Word.DocumentMacroEnabled.12" },
        { ".dot", "Word.Template.8" },
        { ".dotx", "Word.Template.12" },
        { ".dotm", "Word.TemplateMacroEnabled.12" },
        { ".rtf", "Word.RTF.8" },
        { ".odt", "Word.OpenDocumentText.12" },
        { ".xls", "Excel.Sheet.8" },
        { ".xlsx", "Excel.Sheet.12" },
        { ".xlsm", "Excel.SheetMacroEnabled.12" },
        { ".xlsb", "Excel.SheetBinaryMacroEnabled.12" },
        { ".xlt", "Excel.Template.8" },
        { ".xltx", "Excel.Template" },
        { ".csv", "Excel.CSV" },
        { ".ods", "Excel.OpenDocumentSpreadsheet.12" },
        { ".ppt", "PowerPoint.Show.8" },
        { ".pptx", "PowerPoint.Show.12" },
        { ".pptm", "PowerPoint.ShowMacroEnabled.12" },
        { ".pps", "PowerPoint.SlideShow.8" },
        { ".ppsx", "PowerPoint.SlideShow.12" },
        { ".pot", "PowerPoint.Template.8" },
        { ".potx", "PowerPoint.Template.12" },
        { ".odp", "PowerPoint.OpenDocumentPresentation.12" }
    };

    /// <summary>
    /// These extensions have their per-user UserChoice and OpenWithProgids cleared, but no HKCR
    /// default is restored for them because they are not keys of OfficeProgIds.
    /// </summary>
    private static readonly string[] OtherWpsExtensions =
    {
        ".pdf", ".wps", ".wpt", ".et", ".ett", ".dps", ".dpt", ".ofd"
    };

    /// <summary>
    /// Shell32 notification, called once at the end of cleanup so Explorer picks up the changed
    /// associations and icons.
    /// </summary>
    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);

    public WpsCleaner(IProcessRunner processRunner, IRegistryManager registryManager, IFileSystemManager fileSystemManager)
    {
        _processRunner = processRunner;
        _registryManager = registryManager;
        _fileSystemManager = fileSystemManager;
    }

    public TargetApp AppType => TargetApp.WpsOffice;
    public string DisplayName => "WPS Office";
    public string Description => "Bộ ứng dụng văn phòng Kingsoft WPS Office (v1.6.0)";
    public bool SupportsOfficialUninstall => true;
    public bool SupportsPreventReinstall => true;

    /// <summary>
    /// Runs synchronously and wraps the result in Task.FromResult, so the caller's thread does all
    /// the file and registry probing and ct is never checked.
    /// </summary>
    public Task<DetectionResult> DetectAsync(CancellationToken ct = default)
    {
        var result = new DetectionResult { App = TargetApp.WpsOffice };

        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        var winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);

        // 1. Kiểm tra thư mục cài đặt (v1.6.0)
        var possiblePaths = new[]
        {
            Path.Combine(localAppData, "Kingsoft", "WPS Office"),
            Path.Combine(programFiles, "Kingsoft", "WPS Office"),
            Path.Combine(programFilesX86, "Kingsoft", "WPS Office"),
            Path.Combine(programFiles, "WPS Office"),
            Path.Combine(programFilesX86, "WPS Office")
        };

        // Every existing install folder is recorded, but only the first uninst.exe found in list
        // order becomes UninstallerPath; a copy in a later folder is ignored.
        foreach (var p in possiblePaths)
        {
            if (_fileSystemManager.DirectoryExists(p))
            {
                result.FoundPaths.Add(p);
                var unins = _fileSystemManager.FindFileRecursively(p, "uninst.exe");
                if (unins != null && result.UninstallerPath == null)
                {
                    result.UninstallerPath = unins;
                }
            }
        }

        // 2. Thư mục dữ liệu người dùng chung Kingsoft
        var localKingsoft = Path.Combine(localAppData, "Kingsoft");
        // Parent data folders are recorded alongside any install folder nested inside them, so one
        // install can yield both entries.
        if (_fileSystemManager.DirectoryExists(localKingsoft) && !result.FoundPaths.Contains(localKingsoft))
        {
            result.FoundPaths.Add(localKingsoft);
        }

        var roamingKingsoft = Path.Combine(appData, "kingsoft");
        if (_fileSystemManager.DirectoryExists(roamingKingsoft) && !result.FoundPaths.Contains(roamingKingsoft))
        {
            result.FoundPaths.Add(roamingKingsoft);
        }

        // 3. Tìm kiếm task scheduler
        var tasksDir = Path.Combine(winDir, "System32", "Tasks");
        // Task definitions are matched by file name under the Tasks folder, recursing into task
        // subfolders; CleanupResidualsAsync applies the same rule when deleting them.
        if (_fileSystemManager.DirectoryExists(tasksDir))
        {
            // Any enumeration error, such as access denied on a protected subfolder, ends the scan
            // silently and keeps the matches already added.
            try
            {
                var files = Directory.EnumerateFiles(tasksDir, "*", SearchOption.AllDirectories);
                foreach (var f in files)
                {
                    var fileName = Path.GetFileName(f);
                    if (fileName.StartsWith("Wps", StringComparison.OrdinalIgnoreCase) || fileName.IndexOf("kingsoft", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        result.FoundPaths.Add(f);
                    }
                }
            }
            catch { }
        }

        // 4. Kiểm tra Services
        var servicesNames = new[] { "wpscloudsvr", "WpsUpdateService" };
        foreach (var sName in servicesNames)
        {
            // Only the existence of the service's key under CurrentControlSet is tested; whether
            // the service is running is not looked at.
            if (_registryManager.KeyExists(RegistryHive.LocalMachine, $"SYSTEM\\CurrentControlSet\\Services\\{sName}"))
            {
                result.FoundServices.Add(sName);
            }
        }

        // 5. Registry: Kingsoft 
        var regPaths = new[] 
        { 
            "Software\\Kingsoft", 
            "Software\\Kingsoft\\Office", 
            "Software\\WOW6432Node\\Kingsoft" 
        };
        // Each path is tested in both hives, so one path can add up to two entries, and a found
        // child path is listed in addition to its parent.
        foreach (var subKey in regPaths)
        {
            if (_registryManager.KeyExists(RegistryHive.CurrentUser, subKey))
            {
                result.FoundRegistryKeys.Add($"HKCU\\{subKey}");
            }
            if (_registryManager.KeyExists(RegistryHive.LocalMachine, subKey))
            {
                result.FoundRegistryKeys.Add($"HKLM\\{subKey}");
            }
        }

        // Kiểm tra các file association ProgID dưới Software\Classes của HKCU
        try
        {
            using var classesKey = Registry.CurrentUser.OpenSubKey("Software\\Classes");
            if (classesKey != null)
            {
                var subNames = classesKey.GetSubKeyNames();
                foreach (var subName in subNames)
                {
                    var isMatch = ProgIdPrefixes.Any(p => subName.StartsWith(p, StringComparison.OrdinalIgnoreCase));
                    if (isMatch)
                    {
                        result.FoundRegistryKeys.Add($"HKCU\\Software\\Classes\\{subName}");
                        // The cap counts every entry in FoundRegistryKeys, including those added
                        // in step 5. For example, with 3 earlier keys the loop stops after the
                        // 18th ProgID match, when the count reaches 21.
                        if (result.FoundRegistryKeys.Count > 20) break;
                    }
                }
            }
        }
        catch { }

        // Status precedence: a found uninstaller gives Installed even if leftovers also exist.
        // Otherwise any folder, task file, registry key or service gives RemnantsOnly.
        if (result.UninstallerPath != null)
        {
            result.Status = DetectionStatus.Installed;
        }
        else if (result.FoundPaths.Count > 0 || result.FoundRegistryKeys.Count > 0 || result.FoundServices.Count > 0)
        {
            result.Status = DetectionStatus.RemnantsOnly;
        }
        else
        {
            result.Status = DetectionStatus.NotDetected;
        }

        return Task.FromResult(result);
    }

    /// <summary>
    /// Detects again to get the uninstaller path and checks that the file still exists. If it is
    /// missing, the method returns false before ending any process.
    /// </summary>
    public async Task<bool> UninstallOfficialAsync(IProgress<string> logger, CancellationToken ct = default)
    {
        var detection = await DetectAsync(ct);
        if (string.IsNullOrEmpty(detection.UninstallerPath) || !_fileSystemManager.FileExists(detection.UninstallerPath))
        {
            logger.Report("Không tìm thấy trình gỡ cài đặt chính thức uninst.exe.");
            return false;
        }

        logger.Report("Đang đóng các tiến trình WPS đang chạy...");
        // Suite processes are ended before the uninstaller launches; the returned count only
        // affects logging.
        var closed = _processRunner.KillProcesses(WpsProcessNames);
        if (closed > 0)
        {
            logger.Report($"Đã đóng {closed} tiến trình WPS.");
        }

        logger.Report($"Đang khởi chạy trình gỡ cài đặt: {detection.UninstallerPath}");
        // Runs elevated with empty arguments and a 300 000 ms (5 minute) limit. Only exit code 0
        // counts as success, so any other code returns false.
        var result = await _processRunner.RunAsync(detection.UninstallerPath, string.Empty, runAsAdmin: true, timeoutMs: 300_000, ct: ct);
        return result.ExitCode == 0;
    }

    /// <summary>
    /// Runs every step on a thread-pool task. ct goes to Task.Run and to the process launches but
    /// is not checked between steps. The task returns true whenever it reaches the end, whatever
    /// the individual steps reported.
    /// </summary>
    public Task<bool> CleanupResidualsAsync(IProgress<string> logger, CancellationToken ct = default)
    {
        return Task.Run(async () =>
        {
            logger.Report("Bắt đầu quy trình dọn sạch tàn dư WPS Office (theo chuẩn v1.6.0)...");

            // 1. Kill processes
            _processRunner.KillProcesses(WpsProcessNames);

            // 2. Services cleanup
            logger.Report("Dọn dẹp dịch vụ ngầm WPS...");
            var servicesNames = new[] { "wpscloudsvr", "WpsUpdateService" };
            foreach (var svc in servicesNames)
            {
                // Stop is issued before delete. The exit codes of sc.exe are not inspected, so the
                // removal line is logged whenever both calls return; an exception skips only this
                // service.
                try
                {
                    await _processRunner.RunAsync("sc.exe", $"stop \"{svc}\"", runAsAdmin: true, timeoutMs: 5_000, ct: ct);
                    await _processRunner.RunAsync("sc.exe", $"delete \"{svc}\"", runAsAdmin: true, timeoutMs: 5_000, ct: ct);
                    logger.Report($"Đã xóa dịch vụ: {svc}");
                }
                catch { }
            }

            // 3. Tasks cleanup
            logger.Report("Dọn dẹp tác vụ định thời Scheduled Tasks...");
            var winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            var tasksDir = Path.Combine(winDir, "System32", "Tasks");
            // Each file matching the detection rule is removed through schtasks, and then its
            // definition file is deleted directly if it is still there.
            if (Directory.Exists(tasksDir))
            {
                // One exception, from enumeration or from a launch, stops the remaining task
                // deletions and is logged once.
                try
                {
                    var files = Directory.EnumerateFiles(tasksDir, "*", SearchOption.AllDirectories);
                    foreach (var f in files)
                    {
                        var fileName = Path.GetFileName(f);
                        if (fileName.StartsWith("Wps", StringComparison.OrdinalIgnoreCase) || fileName.IndexOf("kingsoft", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            // Turns the file path into a task name. With tasksDir
                            // C:\Windows\System32\Tasks and file ...\Tasks\Sub\UpdateTask,
                            // Substring leaves \Sub\UpdateTask; TrimStart drops the leading
                            // backslash and the prepended one restores exactly one.
                            var relativeTaskName = "\\" + f.Substring(tasksDir.Length).TrimStart('\\');
                            await _processRunner.RunAsync("schtasks.exe", $"/Delete /TN \"{relativeTaskName}\" /F", runAsAdmin: true, timeoutMs: 5_000, ct: ct);
                            // Fallback for a definition file that schtasks left behind; a failure
                            // to delete it is ignored.
                            if (File.Exists(f))
                            {
                                try { File.Delete(f); } catch { }
                            }
                            logger.Report($"Đã xóa Scheduled Task: {relativeTaskName}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Report($"Lỗi khi quét scheduled tasks: {ex.Message}");
                }
            }

            // 4. Folder cleanup
            logger.Report("Xóa các thư mục Kingsoft & WPS...");
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

            // Deletes whole parent folders in both Program Files locations, which is wider than
            // the install folders probed by detection, so anything else stored under those parents
            // is removed too.
            var dirsToDelete = new[]
            {
                Path.Combine(localAppData, "Kingsoft"),
                Path.Combine(appData, "kingsoft"),
                Path.Combine(programFiles, "Kingsoft"),
                Path.Combine(programFilesX86, "Kingsoft"),
                Path.Combine(programFiles, "WPS Office"),
                Path.Combine(programFilesX86, "WPS Office")
            };

            foreach (var d in dirsToDelete)
            {
                if (_fileSystemManager.DirectoryExists(d))
                {
                    logger.Report($"Xóa thư mục: {d}");
                    // A false result is logged as deletion scheduled for restart; whether it is
                    // actually scheduled is up to DeleteDirectory.
                    var success = _fileSystemManager.DeleteDirectory(d, recursive: true);
                    if (!success)
                    {
                        logger.Report($"Đã lên lịch xóa khi khởi động lại: {d}");
                    }
                }
            }

            // 5. Shortcuts cleanup
            logger.Report("Dọn dẹp phím tắt...");
            _fileSystemManager.DeleteShortcuts("*WPS*.lnk");
            _fileSystemManager.DeleteShortcuts("*Kingsoft*.lnk");

            // 6. NameSpace & Office ProgIDs & RegSyncPath cleanup
            logger.Report("Dọn dẹp biểu tượng WPS Cloud trong Explorer...");
            // Both hives are scanned, and each call catches its own errors, so a failure in either
            // one does not stop the association repair that follows.
            CleanNameSpaceKeys(RegistryHive.CurrentUser, logger);
            CleanNameSpaceKeys(RegistryHive.LocalMachine, logger);

            logger.Report("Khôi phục liên kết file Office và dọn dẹp ProgID rác...");
            RestoreFileAssociations(logger);

            // 7. Registry cleanup
            logger.Report("Dọn dẹp các khóa Registry Kingsoft...");
            // The results of DeleteKeyTree are discarded, and the WOW6432Node path is removed only
            // from HKLM.
            _registryManager.DeleteKeyTree(RegistryHive.CurrentUser, "Software\\Kingsoft");
            _registryManager.DeleteKeyTree(RegistryHive.LocalMachine, "Software\\Kingsoft");
            _registryManager.DeleteKeyTree(RegistryHive.LocalMachine, "Software\\WOW6432Node\\Kingsoft");

            // 8. Notify Shell
            SHChangeNotify(0x08000000, 0x0000, IntPtr.Zero, IntPtr.Zero);
            // The call just before this raises the shell's association-changed event
            // (SHCNE_ASSOCCHANGED) with no items, so Explorer refreshes associations before
            // completion is logged.
            logger.Report("Đã cập nhật lại bộ nhớ đệm biểu tượng hệ thống (Shell Icon Cache).");

            logger.Report("Dọn dẹp tàn dư WPS Office hoàn tất!");
            return true;
        }, ct);
    }

    /// <summary>
    /// Deletes subkeys of the Desktop and MyComputer NameSpace keys whose default value contains
    /// either match string, ignoring case; subkeys without a default value are kept. Any exception,
    /// such as an HKLM key that cannot be opened for writing, silently ends the method and skips
    /// the remaining entries.
    /// </summary>
    private void CleanNameSpaceKeys(RegistryHive hive, IProgress<string> logger)
    {
        var namesBases = new[]
        {
            "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Desktop\\NameSpace",
            "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\MyComputer\\NameSpace"
        };

        try
        {
            // With RegistryView.Default, a 32-bit process sees the redirected 32-bit view of HKLM.
            using var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default);
            foreach (var nsBase in namesBases)
            {
                using var nsKey = baseKey.OpenSubKey(nsBase, true);
                if (nsKey == null) continue;

                var subNames = nsKey.GetSubKeyNames();
                foreach (var sub in subNames)
                {
                    using var subKey = nsKey.OpenSubKey(sub);
                    var displayName = subKey?.GetValue("")?.ToString();
                    if (displayName != null && 
                        (displayName.IndexOf("WPS", StringComparison.OrdinalIgnoreCase) >= 0 || 
                         displayName.IndexOf("Kingsoft", StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        nsKey.DeleteSubKeyTree(sub, throwOnMissingSubKey: false);
                        logger.Report($"Đã gỡ WPS khỏi Explorer NameSpace: {sub}");
                    }
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Repairs associations for every extension in OfficeProgIds plus OtherWpsExtensions, then
    /// deletes HKCU Software\Classes subkeys that match ProgIdPrefixes. Each extension has its own
    /// try, so an access error on one still lets the others be processed.
    /// </summary>
    private void RestoreFileAssociations(IProgress<string> logger)
    {
        // Kiểm tra xem Microsoft Office có được cài đặt trên máy hay không
        var msOfficeInstalled = _registryManager.KeyExists(RegistryHive.ClassesRoot, "Word.Document.12") ||
                                _registryManager.KeyExists(RegistryHive.ClassesRoot, "Excel.Sheet.12");

        var allTargetExtensions = OfficeProgIds.Keys.Concat(OtherWpsExtensions);

        // Opened outside any try, so a failure here propagates out to CleanupResidualsAsync.
        using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default);
        foreach (var ext in allTargetExtensions)
        {
            try
            {
                var extKeyPath = $"Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\FileExts\\{ext}";
                using var extKey = baseKey.OpenSubKey(extKeyPath, true);
                if (extKey != null)
                {
                    // 1. Xóa UserChoice nếu ProgId chỉ đến WPS
                    using (var userChoice = extKey.OpenSubKey("UserChoice", true))
                    {
                        if (userChoice != null)
                        {
                            // UserChoice is removed only when its ProgId matches a prefix; a
                            // choice of any other program is left in place.
                            var progId = userChoice.GetValue("ProgId")?.ToString();
                            if (IsWpsProgId(progId))
                            {
                                extKey.DeleteSubKeyTree("UserChoice", false);
                                logger.Report($"Đã xóa UserChoice chiếm quyền của {ext}");
                            }
                        }
                    }

                    // 2. Xóa trọ OpenWithProgids nếu là WPS
                    using (var openWith = extKey.OpenSubKey("OpenWithProgids", true))
                    {
                        if (openWith != null)
                        {
                            // Value names under OpenWithProgids are the ProgIDs themselves, so the
                            // names are matched, not the data.
                            var vNames = openWith.GetValueNames();
                            foreach (var vName in vNames)
                            {
                                if (IsWpsProgId(vName))
                                {
                                    openWith.DeleteValue(vName, false);
                                }
                            }
                        }
                    }
                }

                // 3. Khôi phục mặc định Microsoft Office trong HKCR
                if (msOfficeInstalled && OfficeProgIds.TryGetValue(ext, out var msoProgId))
                {
                    // Example: a .docx whose HKCR default starts with KWPS. is set to
                    // Word.Document.12. A .pdf entry is never touched here because .pdf is not a
                    // key of OfficeProgIds.
                    using var hkcrExtKey = Registry.ClassesRoot.OpenSubKey(ext, true);
                    if (hkcrExtKey != null)
                    {
                        var currentVal = hkcrExtKey.GetValue("")?.ToString();
                        if (IsWpsProgId(currentVal))
                        {
                            hkcrExtKey.SetValue("", msoProgId);
                            logger.Report($"Đã khôi phục {ext} -> {msoProgId}");
                        }
                    }
                }
            }
            catch { }
        }

        // Dọn dẹp HKCU\Software\Classes cho ProgIDs của WPS
        try
        {
            // Deletes the whole subtree of every class name that has a suite prefix; a failure on
            // any key silently ends this sweep.
            using var classesKey = baseKey.OpenSubKey("Software\\Classes", true);
            if (classesKey != null)
            {
                var subNames = classesKey.GetSubKeyNames();
                foreach (var sub in subNames)
                {
                    if (ProgIdPrefixes.Any(p => sub.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
                    {
                        classesKey.DeleteSubKeyTree(sub, false);
                    }
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Null or empty gives false. Otherwise it runs a case-insensitive prefix test:
    /// kwps.document.12 matches the KWPS. prefix, while Word.Document.12 matches none.
    /// </summary>
    private static bool IsWpsProgId(string? progId)
    {
        if (string.IsNullOrEmpty(progId)) return false;
        return ProgIdPrefixes.Any(p => progId.StartsWith(p, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Enable adds the listed installer and launcher executables to the per-user Explorer
    /// DisallowRun policy, and disable removes only those entries. It returns true unless a
    /// registry call throws, in which case the task is faulted.
    /// </summary>
    public Task<bool> PreventReinstallAsync(bool enable, IProgress<string> logger, CancellationToken ct = default)
    {
        return Task.Run(() =>
        {
            var indicators = new[] { "wps_office_inst.exe", "wpscenter.exe", "ksolaunch.exe" };

            if (enable)
            {
                logger.Report("Kích hoạt chính sách chặn thực thi WPS...");
                // Turns on the DisallowRun policy flag; disabling the block later leaves this flag
                // set.
                _registryManager.SetDword(RegistryHive.CurrentUser, 
                    @"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", 
                    "DisallowRun", 1);

                using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default);
                using var disallowKey = baseKey.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer\DisallowRun");
                
                // Existing data values, compared ignoring case, stop an already listed executable
                // from being added twice.
                var existing = disallowKey.GetValueNames()
                    .Select(v => disallowKey.GetValue(v)?.ToString() ?? string.Empty)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                // Each new entry takes the next unused numeric value name, so gaps are filled and
                // existing values are never overwritten. With values 1 and 3 present and none of
                // the indicators listed, the new entries are written as 2, 4 and 5.
                var nextIndex = 1;

                foreach (var ind in indicators)
                {
                    if (!existing.Contains(ind))
                    {
                        while (disallowKey.GetValue(nextIndex.ToString()) != null) nextIndex++;
                        disallowKey.SetValue(nextIndex.ToString(), ind, RegistryValueKind.String);
                        logger.Report($"Đã chặn: {ind}");
                        nextIndex++;
                    }
                }
            }
            else
            {
                logger.Report("Hủy bỏ chặn thực thi WPS...");
                using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default);
                using var disallowKey = baseKey.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer\DisallowRun", true);
                
                if (disallowKey != null)
                {
                    var valNames = disallowKey.GetValueNames();
                    foreach (var vName in valNames)
                    {
                        var val = disallowKey.GetValue(vName)?.ToString();
                        // Matches on the data, not the value name, so these executables are
                        // unblocked under whatever number they were stored, while other blocked
                        // programs stay.
                        if (indicators.Any(i => string.Equals(i, val, StringComparison.OrdinalIgnoreCase)))
                        {
                            disallowKey.DeleteValue(vName, false);
                            logger.Report($"Đã bỏ chặn: {val}");
                        }
                    }
                }
            }

            return true;
        }, ct);
    }
}

/*
 * The antivirus cleaners. Each product is a RegisteredProductCleaner whose inventory is the
 * uninstall entries matched to it by name and publisher, so official removal goes through its
 * trusted registered uninstaller or Windows Settings. Detection adds the product's own folders
 * under the program and data roots, its services and its Software keys; any of them without a
 * registration gives RemnantsOnly. Residual cleanup refuses while the product is installed, then
 * ends its processes, deletes its services, folders and keys, and reports whether every deletion
 * finished now rather than at restart.
 */
using Microsoft.Win32;
using Synolin.Uninstaller.Domain;
using Synolin.Uninstaller.Domain.Models;

namespace Synolin.Uninstaller.Infrastructure;

internal class AntivirusCleaner(
    TargetApp type, string title, IProcessRunner runner, IRegistryManager registry, IFileSystemManager files,
    string[] folders, string[] services, string[] processes) : RegisteredProductCleaner(type, title, runner)
{
    private static readonly Environment.SpecialFolder[] Roots =
    [
        Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86,
        Environment.SpecialFolder.CommonProgramFiles, Environment.SpecialFolder.CommonApplicationData,
        Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.ApplicationData
    ];

    private static readonly (RegistryHive Hive, string Parent)[] SoftwareKeys =
    [
        (RegistryHive.LocalMachine, "SOFTWARE"), (RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node"),
        (RegistryHive.CurrentUser, "Software")
    ];

    protected override InstalledProgram[] Inventory() => new InstalledProgramsRepository().LoadAll()
        .Where(program => program.MatchedTargetApp == AppType)
        .ToArray();

    private string[] Folders() => Roots.Select(Environment.GetFolderPath)
        .Where(root => !string.IsNullOrEmpty(root))
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .SelectMany(root => folders.Select(folder => Path.Combine(root, folder)))
        .Where(files.DirectoryExists)
        .ToArray();

    private (RegistryHive Hive, string SubKey)[] Keys() => SoftwareKeys
        .SelectMany(key => folders.Select(folder => (key.Hive, SubKey: key.Parent + "\\" + folder)))
        .Where(key => registry.KeyExists(key.Hive, key.SubKey))
        .ToArray();

    private string[] Services() => services
        .Where(service => registry.KeyExists(RegistryHive.LocalMachine, $@"SYSTEM\CurrentControlSet\Services\{service}"))
        .ToArray();

    public override async Task<DetectionResult> DetectAsync(CancellationToken ct = default)
    {
        var result = await base.DetectAsync(ct);
        await Task.Run(() =>
        {
            result.FoundPaths.AddRange(Folders().Except(result.FoundPaths, StringComparer.OrdinalIgnoreCase));
            result.FoundRegistryKeys.AddRange(Keys().Select(key => (key.Hive == RegistryHive.LocalMachine ? "HKLM\\" : "HKCU\\") + key.SubKey));
            result.FoundServices.AddRange(Services());
        }, ct);
        if (result.Status == DetectionStatus.NotDetected &&
            (result.FoundPaths.Count > 0 || result.FoundRegistryKeys.Count > 0 || result.FoundServices.Count > 0))
            result.Status = DetectionStatus.RemnantsOnly;
        return result;
    }

    public override async Task<bool> CleanupResidualsAsync(IProgress<string> logger, CancellationToken ct = default)
    {
        if (Inventory().Length > 0)
        {
            logger.Report($"{DisplayName} vẫn còn được cài đặt. Hãy gỡ cài đặt chính thức trước.");
            return false;
        }
        if (!await BeforeCleanupAsync(logger)) return false;
        logger.Report($"Bắt đầu dọn tàn dư {DisplayName}...");
        runner.KillProcesses(processes);
        foreach (var service in Services())
        {
            await runner.RunAsync("sc.exe", $"stop \"{service}\"", runAsAdmin: true, timeoutMs: 10_000, ct: ct);
            await runner.RunAsync("sc.exe", $"delete \"{service}\"", runAsAdmin: true, timeoutMs: 10_000, ct: ct);
            logger.Report($"Đã xóa dịch vụ: {service}");
        }
        var complete = true;
        foreach (var folder in Folders())
        {
            if (files.DeleteDirectory(folder)) logger.Report($"Đã xóa thư mục: {folder}");
            else { complete = false; logger.Report($"Đã lên lịch xóa khi khởi động lại: {folder}"); }
        }
        foreach (var (hive, subKey) in Keys())
        {
            if (registry.DeleteKeyTree(hive, subKey)) logger.Report($"Đã xóa khóa Registry: {subKey}");
            else { complete = false; logger.Report($"Không xóa được khóa Registry: {subKey}"); }
        }
        AfterCleanup(complete, logger);
        return complete;
    }

    protected virtual Task<bool> BeforeCleanupAsync(IProgress<string> logger) => Task.FromResult(true);

    protected virtual void AfterCleanup(bool complete, IProgress<string> logger)
    {
    }
}

/// <summary>
/// A product whose self-protection may need Safe Mode: once its residue is fully gone, the Safe
/// Boot flag set for the cleanup is cleared so the next restart is normal.
/// </summary>
internal class SelfProtectedCleaner(
    TargetApp type, string title, IProcessRunner runner, IRegistryManager registry, IFileSystemManager files,
    IBootModeManager bootModeManager, string[] folders, string[] services, string[] processes)
    : AntivirusCleaner(type, title, runner, registry, files, folders, services, processes)
{
    protected override void AfterCleanup(bool complete, IProgress<string> logger)
    {
        if (complete && bootModeManager.DisableSafeBoot())
            logger.Report("Đã tắt Safe Mode. Lần khởi động tiếp theo sẽ về bình thường.");
    }
}

/// <summary>
/// Creates a restore point before the cleanup, and goes on without one if that fails.
/// </summary>
internal class McAfeeCleaner(IProcessRunner runner, IRegistryManager registry, IFileSystemManager files, ISystemRestoreManager restoreManager)
    : AntivirusCleaner(TargetApp.McAfee, "McAfee", runner, registry, files,
        ["McAfee", "McAfee.com"], ["mfemms", "mfevtp", "mfefire", "McAfeeFramework", "mcpltsvc", "ModuleCoreService", "PEFService"],
        ["McUICnt", "mcshield", "mfemms", "McAPExe", "ModuleCoreService"])
{
    protected override async Task<bool> BeforeCleanupAsync(IProgress<string> logger)
    {
        logger.Report(await restoreManager.CreateRestorePointAsync("Synolin Uninstaller · McAfee")
            ? "Đã tạo điểm khôi phục."
            : "Không tạo được điểm khôi phục.");
        return true;
    }
}

internal class AvgCleaner(IProcessRunner runner, IRegistryManager registry, IFileSystemManager files, IBootModeManager bootModeManager)
    : SelfProtectedCleaner(TargetApp.Avg, "AVG AntiVirus", runner, registry, files, bootModeManager,
        ["AVG"], ["AVGSvc", "avgbIDSAgent", "avgwd"], ["AVGUI", "AVGSvc", "avgwd"]);

internal class Qihoo360Cleaner(IProcessRunner runner, IRegistryManager registry, IFileSystemManager files)
    : AntivirusCleaner(TargetApp.Qihoo360, "360 Total Security", runner, registry, files,
        ["360", "360TotalSecurity", "360safe"], ["QHActiveDefense", "QHWatchdog"], ["QHSafeTray", "QHActiveDefense", "360tray", "QHWatchdog"]);

internal class TrendMicroCleaner(IProcessRunner runner, IRegistryManager registry, IFileSystemManager files)
    : AntivirusCleaner(TargetApp.TrendMicro, "Trend Micro", runner, registry, files,
        ["Trend Micro", "TrendMicro"], ["Amsp", "TMBMServer", "tmlisten"], ["uiSeAgnt", "uiWinMgr", "coreServiceShell", "coreFrameworkHost", "PtSessionAgent"]);

internal class BkavCleaner(IProcessRunner runner, IRegistryManager registry, IFileSystemManager files)
    : AntivirusCleaner(TargetApp.Bkav, "Bkav", runner, registry, files,
        ["Bkav", "BkavHome", "BkavPro"], ["BkavService", "BkavProService"], ["BkavHome", "BkavPro", "BkavService", "BkavProService"]);

internal class AvastCleaner(IProcessRunner runner, IRegistryManager registry, IFileSystemManager files, IBootModeManager bootModeManager)
    : SelfProtectedCleaner(TargetApp.Avast, "Avast Antivirus", runner, registry, files, bootModeManager,
        ["Avast Software"], ["avast! Antivirus", "AvastWscReporter", "aswbIDSAgent"], ["AvastUI", "AvastSvc", "aswidsagent"]);

internal class AviraCleaner(IProcessRunner runner, IRegistryManager registry, IFileSystemManager files, IBootModeManager bootModeManager)
    : SelfProtectedCleaner(TargetApp.Avira, "Avira Security", runner, registry, files, bootModeManager,
        ["Avira"], ["Avira.ServiceHost", "AntiVirService", "Avira.Spotlight.Service"], ["Avira.Systray", "Avira.ServiceHost", "avguard"]);

internal class EsetCleaner(IProcessRunner runner, IRegistryManager registry, IFileSystemManager files, IBootModeManager bootModeManager)
    : SelfProtectedCleaner(TargetApp.Eset, "ESET Security", runner, registry, files, bootModeManager,
        ["ESET"], ["ekrn", "EraAgentSvc"], ["egui", "ekrn", "eguiProxy"]);

internal class HuorongCleaner(IProcessRunner runner, IRegistryManager registry, IFileSystemManager files)
    : AntivirusCleaner(TargetApp.Huorong, "Huorong Security", runner, registry, files,
        ["Huorong"], ["HipsDaemon", "HRWSCCtrl", "usysdiag"], ["HipsTray", "HipsDaemon", "usysdiag", "HipsMain"]);

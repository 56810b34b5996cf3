/*
 * Cốc Cốc on top of its registered uninstaller. Detection adds the profile caches and browser
 * shortcuts that CocCocInventory finds, and names the profiles it keeps. Residual cleanup refuses
 * while the browser is installed, lets the user pick among those items, and moves each picked
 * one into the recovery vault under one session; profiles themselves are never offered.
 */
using Synolin.Uninstaller.Domain;
using Synolin.Uninstaller.Domain.DeepScan;
using Synolin.Uninstaller.ViewModels;

namespace Synolin.Uninstaller.Infrastructure;

internal class CocCocCleaner(IProcessRunner runner, IScanEnvironment environment, IUninstallerDialogService dialogs, RecoveryVault vault)
    : RegisteredProductCleaner(TargetApp.CocCoc, "Cốc Cốc", runner)
{
    private (List<LeftoverItem> Items, List<string> Profiles) Candidates()
    {
        var profiles = new List<string>();
        var items = CocCocInventory.Candidates(environment.LocalAppData,
            environment.GetKnownShortcuts().Concat(CocCocInventory.QuickLaunch()), profiles).ToList();
        return (items, profiles);
    }

    public override async Task<DetectionResult> DetectAsync(CancellationToken ct = default)
    {
        var result = await base.DetectAsync(ct);
        var (items, profiles) = await Task.Run(Candidates, ct);
        result.FoundPaths.AddRange(items.Select(item => item.PathOrKey).Except(result.FoundPaths, StringComparer.OrdinalIgnoreCase));
        result.PreservedProfiles.AddRange(profiles);
        if (result.Status == DetectionStatus.NotDetected && items.Count > 0)
            result.Status = DetectionStatus.RemnantsOnly;
        return result;
    }

    public override async Task<bool> CleanupResidualsAsync(IProgress<string> logger, CancellationToken ct = default)
    {
        if (await Task.Run(Inventory, ct) is { Length: > 0 })
        {
            logger.Report("Cốc Cốc vẫn còn được cài đặt. Hãy gỡ cài đặt chính thức trước.");
            return false;
        }
        var (items, _) = await Task.Run(Candidates, ct);
        if (items.Count == 0) return true;
        foreach (var item in items)
            item.SizeBytes = item.Kind == LeftoverKind.Directory ? environment.EstimateDirectorySize(item.PathOrKey) : 0;
        var chosen = await dialogs.ShowLeftoverScanDialogAsync(DisplayName, items);
        if (chosen is null)
        {
            logger.Report("Đã hủy dọn tàn dư Cốc Cốc.");
            return false;
        }
        var session = Guid.NewGuid().ToString("N");
        var failed = 0;
        foreach (var item in chosen)
        {
            try
            {
                vault.Archive(session, DisplayName, item.PathOrKey, item.Kind == LeftoverKind.Directory, item.SizeBytes);
                logger.Report($"Đã chuyển vào kho khôi phục: {item.PathOrKey}");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                failed++;
                logger.Report($"Giữ lại {item.PathOrKey}: {ex.Message}");
            }
        }
        return failed == 0;
    }
}

/*
 * Drives the cleaner screen for one group: the constructor builds either a single office-suite
 * entry or twelve antivirus entries, wraps each cleaner in an item view model and exposes them
 * through a filterable view. Scans, official uninstalls and leftover cleanup all pass through
 * DetectAsync, which asks the item's cleaner for a result, adds review components outside the
 * office group, then copies the result onto the item through ApplyDetection. The shared IsBusy
 * flag gates the scan, uninstall, cleanup and block commands so they do not overlap. After any
 * change to item status, NotifyStatsChanged must run so the computed counters and the filtered
 * view are read again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Synolin.UI.ViewModels.Navigation;
using Synolin.Uninstaller.Domain;
using Synolin.Uninstaller.Domain.Cleaners;
using Synolin.Uninstaller.Domain.DeepScan;
using Synolin.Uninstaller.Infrastructure;
using Synolin.Uninstaller.ViewModels;

namespace Synolin.Uninstaller.ViewModels;

public partial class SpecializedCleanersViewModel : ObservableObject
{
    private readonly ISystemRestoreManager _restoreManager;
    private readonly IBootModeManager _bootModeManager;
    private readonly IUninstallerDialogService _dialogs;
    private readonly Action<string> _log;
    private readonly Action<string> _setStatus;
    private readonly WindowsScanEnvironment _scanEnvironment;
    /// <summary>
    /// StopScan cancels this source; while it is null there is nothing to cancel.
    /// </summary>
    private CancellationTokenSource? _activeScan;
    /// <summary>
    /// When true, EnsureScannedAsync skips its automatic quick scan.
    /// </summary>
    private bool _scannedOnce;

    /// <summary>
    /// officeOnly picks the group for the whole lifetime of the instance and also disables restore
    /// points, review reading and volume scans for that group.
    /// </summary>
    public SpecializedCleanersViewModel(
        IProcessRunner processRunner, IRegistryManager registryManager, IFileSystemManager fileSystemManager,
        ISystemRestoreManager systemRestoreManager, IBootModeManager bootModeManager,
        IUninstallerDialogService dialogs,
        Action<string> log, Action<string> setStatus,
        bool officeOnly)
    {
        _restoreManager = systemRestoreManager;
        _bootModeManager = bootModeManager;
        _dialogs = dialogs;
        // Shared environment passed to ProductReview.Read on every detection outside the office
        // group.
        _scanEnvironment = new WindowsScanEnvironment(registryManager, fileSystemManager);
        IsOfficeGroup = officeOnly;
        _log = log;
        _setStatus = setStatus;

        // Initialize apps
        var wps = new AppItemViewModel(new WpsCleaner(processRunner, registryManager, fileSystemManager));
        var cocCoc = new AppItemViewModel(new CocCocCleaner(processRunner, new WindowsScanEnvironment(registryManager, fileSystemManager), dialogs, new RecoveryVault()));
        var mcafee = new AppItemViewModel(new McAfeeCleaner(processRunner, registryManager, fileSystemManager, systemRestoreManager));
        var avg = new AppItemViewModel(new AvgCleaner(processRunner, registryManager, fileSystemManager, bootModeManager));
        var qihoo360 = new AppItemViewModel(new Qihoo360Cleaner(processRunner, registryManager, fileSystemManager));
        var trendMicro = new AppItemViewModel(new TrendMicroCleaner(processRunner, registryManager, fileSystemManager));
        var bkav = new AppItemViewModel(new BkavCleaner(processRunner, registryManager, fileSystemManager));
        var avast = new AppItemViewModel(new AvastCleaner(processRunner, registryManager, fileSystemManager, bootModeManager));
        var avira = new AppItemViewModel(new AviraCleaner(processRunner, registryManager, fileSystemManager, bootModeManager));
        var eset = new AppItemViewModel(new EsetCleaner(processRunner, registryManager, fileSystemManager, bootModeManager));
        var huorong = new AppItemViewModel(new HuorongCleaner(processRunner, registryManager, fileSystemManager));
        var rav = new AppItemViewModel(new RegisteredProductCleaner(TargetApp.Rav, "RAV Endpoint Protection", processRunner));
        var blupro = new AppItemViewModel(new RegisteredProductCleaner(TargetApp.BluPro, "BluPro", processRunner));

        // Both lists are non-empty, so Apps[0] below always exists. The antivirus list order is
        // the display order.
        var groupApps = officeOnly ? new List<AppItemViewModel> { wps }
            : new List<AppItemViewModel> { cocCoc, rav, mcafee, avg, qihoo360, trendMicro, bkav, blupro, avast, avira, eset, huorong };

        foreach (var app in groupApps)
        {
            Apps.Add(app);
            // HasMarked and MarkedLabel are computed over every item, so they raise no change of
            // their own when one item's mark or eligibility changes. This handler re-raises them.
            app.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName is nameof(AppItemViewModel.IsMarked) or nameof(AppItemViewModel.CanMark))
                {
                    OnPropertyChanged(nameof(HasMarked));
                    OnPropertyChanged(nameof(MarkedLabel));
                }
            };
        }
        SelectedApp = Apps[0];

        // The default view wraps Apps itself. Its filter reads item state that the view does not
        // watch, so callers must call Refresh after statuses change.
        FilteredApps = System.Windows.Data.CollectionViewSource.GetDefaultView(Apps);
        FilteredApps.Filter = FilterAppPredicate;
    }

    public bool IsOfficeGroup { get; }

    /// <summary>
    /// Runs the quick scan only on first use. If another operation is busy, it returns without
    /// scanning.
    /// </summary>
    public async Task EnsureScannedAsync()
    {
        if (_scannedOnce || IsBusy) return;
        await ScanAllAsync();
    }

    /// <summary>
    /// Does nothing when this group has no item of the requested type, for example an antivirus
    /// target on the office screen.
    /// </summary>
    public void FocusApp(TargetApp targetApp)
    {
        var app = Apps.FirstOrDefault(a => a.AppType == targetApp);
        if (app is null) return;
        SelectedApp = app;
        IsDetailOpen = true;
    }

    /// <summary>
    /// Returns whether the removal may go on. The office group, or an unchecked restore option,
    /// skips the restore point. If creation fails, the user's answer to the dialog decides, and
    /// false makes UninstallAppAsync stop before running the cleaner.
    /// </summary>
    private async Task<bool> PrepareRemovalAsync()
    {
        if (IsOfficeGroup || !RestoreBeforeUninstall) return true;
        _setStatus("Đang tạo điểm khôi phục…");
        if (await _restoreManager.CreateRestorePointAsync("Synolin Uninstaller"))
        {
            _log("Đã tạo điểm khôi phục.");
            return true;
        }
        _log("Không tạo được điểm khôi phục.");
        _setStatus("Không tạo được điểm khôi phục");
        return _dialogs.Confirm("Không tạo được điểm khôi phục", "Tiếp tục gỡ mà không có điểm khôi phục?", true);
    }

    [ObservableProperty]
    private bool _restoreBeforeUninstall = true;

    public ObservableCollection<AppItemViewModel> Apps { get; } = new();
    public System.ComponentModel.ICollectionView FilteredApps { get; }
    public int TotalAppsCount => Apps.Count;
    /// <summary>
    /// These counters have no change notification of their own and are raised together by
    /// NotifyStatsChanged.
    /// </summary>
    public int InstalledCount => Apps.Count(a => a.Status == DetectionStatus.Installed);
    /// <summary>
    /// An installed item with traces is not counted. A NotDetected item with traces is counted, as
    /// is any RemnantsOnly item.
    /// </summary>
    public int RemnantsCount => Apps.Count(a => a.Status == DetectionStatus.RemnantsOnly || (a.Status != DetectionStatus.Installed && a.HasTraces));
    /// <summary>
    /// Requiring a detection result keeps never-scanned items out of the clean count, even if
    /// IsClean is already true for them.
    /// </summary>
    public int CleanCount => Apps.Count(a => a.DetectionResult is not null && a.IsClean);
    public int NeedsActionCount => Apps.Count(a => a.IsNeedsAction);
    public bool HasAnyRemnants => RemnantsCount > 0;

    [ObservableProperty]
    private AppItemViewModel? _selectedApp;

    [ObservableProperty]
    private bool _isDetailOpen;

    [ObservableProperty]
    private OverviewFilter _currentFilter;

    [RelayCommand]
    public void SetFilter(string filterName)
    {
        // Any other name falls back to All, so an unknown filter such as "Installed" shows every
        // item.
        CurrentFilter = filterName switch
        {
            "NeedsAction" => OverviewFilter.NeedsAction,
            "Clean" => OverviewFilter.Clean,
            _ => OverviewFilter.All
        };
        // The filter predicate reads CurrentFilter, so the view must re-run it after the value
        // changes.
        FilteredApps.Refresh();
    }

    private bool FilterAppPredicate(object item)
    {
        // Objects that are not item view models are hidden.
        if (item is not AppItemViewModel app) return false;
        return CurrentFilter switch
        {
            OverviewFilter.NeedsAction => app.IsNeedsAction,
            OverviewFilter.Clean => app.DetectionResult is not null && app.IsClean,
            _ => true
        };
    }

    /// <summary>
    /// Call this after any detection, because the counters and the filter depend on item state they
    /// do not observe.
    /// </summary>
    public void NotifyStatsChanged()
    {
        OnPropertyChanged(nameof(ReviewCount));
        OnPropertyChanged(nameof(TotalAppsCount));
        OnPropertyChanged(nameof(InstalledCount));
        OnPropertyChanged(nameof(RemnantsCount));
        OnPropertyChanged(nameof(CleanCount));
        OnPropertyChanged(nameof(NeedsActionCount));
        OnPropertyChanged(nameof(HasAnyRemnants));
        FilteredApps.Refresh();
    }

    [RelayCommand]
    public void OpenDetails(AppItemViewModel app)
    {
        // The command parameter can be null when the view binds no item.
        if (app is null) return;
        SelectedApp = app;
        IsDetailOpen = true;
    }

    [RelayCommand]
    public void BackToList()
    {
        IsDetailOpen = false;
    }

    [RelayCommand]
    public async Task ScanSelectedAsync()
    {
        await ScanAppAsync(SelectedApp);
    }

    [RelayCommand]
    public async Task ScanAppAsync(AppItemViewModel app)
    {
        // Both the screen and the item are marked busy. The finally block clears both even when
        // detection throws, and the error goes to ErrorMessage and the log instead of propagating.
        if (IsBusy || app is null) return;
        IsBusy = true;
        ErrorMessage = string.Empty;
        app.IsBusy = true;
        _setStatus($"Đang kiểm tra {app.DisplayName}...");
        try
        {
            _log($"Kiểm tra {app.DisplayName}...");
            await DetectAsync(app);
            _log($"{app.DisplayName}: {app.StatusLabel}");
            _setStatus("Kiểm tra hoàn tất");
            NotifyStatsChanged();
        }
        catch (Exception ex) { ErrorMessage = ex.Message; _log(ErrorMessage); }
        finally { app.IsBusy = false; IsBusy = false; }
    }

    [RelayCommand]
    public async Task UninstallSelectedAsync()
    {
        if (SelectedApp is null) return;
        await UninstallAppAsync(SelectedApp);
    }

    [RelayCommand]
    public async Task UninstallAppAsync(AppItemViewModel app)
    {
        if (IsBusy || app is null || !app.CanUninstall) return;
        // Items that must be removed through Windows Settings open the Apps page and return at
        // once, without confirmation, busy state or a rescan. The user has to rescan after
        // removing the item there.
        if (app.DetectionResult?.SettingsRequired == true)
        {
            try
            {
                var startInfo = new ProcessStartInfo("ms-settings:appsfeatures") { UseShellExecute = true };
                // The using statement disposes the process handle. A null return from
                // Process.Start is allowed in a using statement.
                using (Process.Start(startInfo))
                {
                    app.LastResult = "Đang chờ gỡ trong Windows. Quét lại sau khi hoàn tất.";
                    _setStatus(app.LastResult);
                }
            }
            catch (Exception ex) { ErrorMessage = ex.Message; }
            return;
        }
        // Confirmation comes before IsBusy is set, so cancelling leaves no state to undo.
        if (!_dialogs.Confirm("Gỡ cài đặt chính thức", $"Chạy trình gỡ của {app.DisplayName}?", true)) return;
        IsBusy = true; app.IsBusy = true;
        _setStatus($"Đang gỡ cài đặt {app.DisplayName}...");
        try
        {
            // Returning here still runs the finally block, which clears both busy flags.
            if (!await PrepareRemovalAsync()) return;
            _setStatus($"Đang gỡ {app.DisplayName}…");
            _log($"Bắt đầu quy trình gỡ bỏ chính thức {app.DisplayName}...");
            // Progress<string> captures the current synchronization context, so cleaner messages
            // reach the log on the thread that created it.
            var progress = new Progress<string>(_log);
            var uninstalled = await app.Cleaner.UninstallOfficialAsync(progress);
            await DetectAsync(app);
            // Success needs both the cleaner's report and a rescan that no longer sees the product
            // installed. If the cleaner returns true but the status is still Installed, the
            // unverified message is shown.
            uninstalled = uninstalled && app.Status != DetectionStatus.Installed;
            app.LastResult = uninstalled ? $"Đã gỡ {app.DisplayName}." : $"Chưa xác minh được kết quả gỡ {app.DisplayName}.";
            _log(app.LastResult);
            NotifyStatsChanged();
            _setStatus(uninstalled
                ? $"Đã gỡ cài đặt {app.DisplayName}" : "Gỡ cài đặt chưa hoàn tất");
        }
        catch (Exception ex) { ErrorMessage = ex.Message; _log(ex.Message); _setStatus("Không thể hoàn tất gỡ cài đặt"); }
        finally { app.IsBusy = false; IsBusy = false; }
    }

    [RelayCommand]
    public async Task CleanResidualsAsync()
    {
        if (SelectedApp is null) return;
        await CleanAppResidualsAsync(SelectedApp);
    }

    [RelayCommand]
    public Task CleanAppResidualsAsync(AppItemViewModel app)
    {
        // Null or ineligible items complete immediately, with no confirmation dialog.
        return app?.CanMark == true ? CleanRemnantsAsync([app]) : Task.CompletedTask;
    }

    [RelayCommand]
    public Task CleanAllRemnantsAsync()
    {
        return CleanRemnantsAsync(Apps.Where(a => a.CanMark).ToArray());
    }

    [RelayCommand]
    public Task CleanMarkedAsync()
    {
        // Uses the same condition as HasMarked and MarkedLabel, so the count in the label matches
        // what this command sends.
        return CleanRemnantsAsync(Apps.Where(a => a.IsMarked && a.CanMark).ToArray());
    }

    public bool HasMarked => Apps.Any(app => app.IsMarked && app.CanMark);
    public string MarkedLabel => $"Dọn đã chọn ({Apps.Count(app => app.IsMarked && app.CanMark)})";

    private async Task CleanRemnantsAsync(IReadOnlyList<AppItemViewModel> remnantApps)
    {
        // An empty list returns before any dialog, so cleaning with nothing eligible shows no
        // prompt.
        if (IsBusy || remnantApps.Count == 0) return;

        // Builds one bullet line per item, showing its trace summary, for the confirmation text.
        var preview = string.Join(Environment.NewLine, remnantApps.Select(app => $"• {app.DisplayName} ({app.TraceSummary})"));
        if (!_dialogs.Confirm("Dọn tàn dư", $"Dọn toàn bộ tàn dư của các mục sau?{Environment.NewLine}{Environment.NewLine}{preview}", true))
        {
            return;
        }

        IsBusy = true;
        ErrorMessage = string.Empty;
        _setStatus("Đang dọn sạch tất cả tàn dư...");

        int cleaned = 0;
        try
        {
            var logger = new Progress<string>(_log);
            foreach (var app in remnantApps)
            {
                app.IsBusy = true;
                try
                {
                    // Detection runs again because state may have changed since the list was
                    // built. Items that are no longer eligible are skipped without being counted.
                    await DetectAsync(app);
                    if (!app.CanMark) continue;

                    bool success = await app.Cleaner.CleanupResidualsAsync(logger);
                    // A second detection checks the outcome. An item counts as cleaned only if the
                    // cleaner reported success and the item is now clean.
                    await DetectAsync(app);
                    if (success && app.IsClean)
                    {
                        cleaned++;
                    }
                    else
                    {
                        _log($"Còn tàn dư hoặc có lỗi khi xử lý {app.DisplayName}.");
                    }
                }
                catch (Exception ex)
                {
                    // A failure on one item does not stop the others. ErrorMessage ends up holding
                    // the last failure.
                    ErrorMessage = $"{app.DisplayName}: {ex.Message}";
                    _log(ErrorMessage);
                }
                finally
                {
                    app.IsBusy = false;
                }
            }

            NotifyStatsChanged();
            // The denominator includes skipped and failed items. For example, three items with one
            // skipped and one failed give 1/3.
            _setStatus($"Đã dọn sạch {cleaned}/{remnantApps.Count} mục.");
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task DetectAsync(AppItemViewModel app)
    {
        var result = await app.Cleaner.DetectAsync();
        // Paths found by an earlier volume scan are pruned to directories that still exist before
        // they are combined with the new result.
        app.VolumePaths = app.VolumePaths.Where(Directory.Exists).ToArray();
        if (!IsOfficeGroup)
        {
            // Reading reviews runs on the thread pool. A missing entry for this app type becomes
            // an empty array before Additional is called.
            var reviews = await Task.Run(() => ProductReview.Read(_scanEnvironment, default));
            app.ReviewComponents = ProductReview.Additional(reviews.GetValueOrDefault(app.AppType) ?? System.Array.Empty<ReviewEntry>(),
                app.VolumePaths.Concat(result.FoundPaths));
        }
        // Applied last, so the item raises its status change after its review components and paths
        // are already updated.
        ApplyDetection(app, result);
    }

    private static void ApplyDetection(AppItemViewModel app, DetectionResult result)
    {
        app.LastChecked = DateTimeOffset.Now;
        // Clears the outcome text. UninstallAppAsync sets LastResult after detecting so that its
        // message is not lost.
        app.LastResult = "";
        app.DetectionResult = result;
        app.Status = result.Status;
        // Unmarking items that are no longer eligible keeps the marked count and the cleanup set
        // consistent.
        if (!app.CanMark) app.IsMarked = false;
    }

    [RelayCommand]
    public void ToggleSafeMode()
    {
        // IsSafeModeActive changes only when the boot manager call succeeds. A failure only adds a
        // log line.
        if (IsSafeModeActive)
        {
            if (_bootModeManager.DisableSafeBoot())
            {
                IsSafeModeActive = false;
                _log("Đã tắt Safe Mode. Lần khởi động tiếp theo sẽ về bình thường.");
            }
            else
            {
                _log("Không thể hủy Safe Mode. Vui lòng kiểm tra quyền Administrator.");
            }
        }
        else
        {
            if (_bootModeManager.EnableSafeBootMinimal())
            {
                IsSafeModeActive = true;
                _log("Đã bật Safe Mode (Minimal). Máy sẽ khởi động vào Safe Mode ở lần reboot tiếp theo.");
            }
            else
            {
                _log("Không thể bật Safe Mode qua bcdedit.");
            }
        }
    }

    /// <summary>
    /// Counts undetected items that have review components but no traces. It is refreshed only
    /// through NotifyStatsChanged.
    /// </summary>
    public int ReviewCount => Apps.Count(a => a.HasReview && !a.HasTraces && a.Status == DetectionStatus.NotDetected);

    public string QuickLabel => IsOfficeGroup ? "Quét lại" : "Quét nhanh";

    [ObservableProperty]
    private bool _isWpsBlocked;

    [RelayCommand]
    public async Task ToggleWpsBlockAsync()
    {
        if (IsBusy) return;
        // The antivirus group has no office-suite item, so the command does nothing there.
        var wpsVm = Apps.FirstOrDefault(a => a.AppType == TargetApp.WpsOffice);
        if (wpsVm is null) return;

        IsBusy = true;
        try
        {
            var progress = new Progress<string>(_log);
            // The requested state is the opposite of the current one. IsWpsBlocked changes only if
            // PreventReinstallAsync completes; an exception propagates after the finally block
            // clears IsBusy.
            bool targetState = !IsWpsBlocked;
            await wpsVm.Cleaner.PreventReinstallAsync(targetState, progress);
            IsWpsBlocked = targetState;
            _log(IsWpsBlocked ? "Đã kích hoạt chính sách chặn WPS." : "Đã gỡ bỏ chính sách chặn WPS.");
        }
        finally
        {
            IsBusy = false;
        }
    }

    [ObservableProperty]
    private int _scanProgress;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    private bool _isSafeModeActive;

    [RelayCommand]
    public async Task ScanAllAsync()
    {
        // The quick scan runs with no cancellation token.
        await RunScanAsync(full: false, cancellation: default);
    }

    /// <summary>
    /// IncludeCancelCommand generates a companion command that cancels this token. The office group
    /// returns a completed task without scanning.
    /// </summary>
    [RelayCommand(IncludeCancelCommand = true)]
    public Task ScanVolumesAsync(CancellationToken token)
    {
        return SupportsVolumeScan ? RunScanAsync(full: true, cancellation: token) : Task.CompletedTask;
    }

    /// <summary>
    /// Detects every item in order. A full scan first walks the drives for product folders and
    /// hands each item its matches as VolumePaths. StopScan and the caller's token both end it.
    /// </summary>
    private async Task RunScanAsync(bool full, CancellationToken cancellation)
    {
        if (IsBusy) return;
        using var scan = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        _activeScan = scan;
        IsBusy = true;
        IsScanning = true;
        ScanningVolumes = full;
        ScanProgress = 0;
        ErrorMessage = string.Empty;
        _setStatus(full ? "Đang quét các ổ đĩa..." : "Đang kiểm tra...");
        try
        {
            if (full)
            {
                var progress = new Progress<string>(text => VolumeStatus = text);
                var result = await Task.Run(() => ProductVolumeScanner.Scan(ProductVolumeScanner.Roots(), scan.Token, progress), scan.Token);
                foreach (var app in Apps)
                    app.VolumePaths = result.Matches.GetValueOrDefault(app.AppType) ?? [];
                VolumeStatus = string.Join(" · ", result.Volumes.Select(volume => $"{volume.Root} {volume.Visited:N0} thư mục, bỏ qua {volume.Skipped:N0}"));
            }
            for (var index = 0; index < Apps.Count; index++)
            {
                scan.Token.ThrowIfCancellationRequested();
                var app = Apps[index];
                app.IsBusy = true;
                try { await DetectAsync(app); }
                catch (Exception ex) { ErrorMessage = $"{app.DisplayName}: {ex.Message}"; _log(ErrorMessage); }
                finally { app.IsBusy = false; }
                ScanProgress = (index + 1) * 100 / Apps.Count;
            }
            // Installed programs' own icons replace the bundled logos; the lookup runs off the UI thread.
            var icons = await Task.Run(ProductIcons.Installed);
            foreach (var app in Apps)
                app.SetProductIcon(icons.GetValueOrDefault(app.AppType));
            _scannedOnce = true;
            _setStatus("Kiểm tra hoàn tất");
        }
        catch (OperationCanceledException)
        {
            _setStatus("Đã dừng quét");
        }
        finally
        {
            _activeScan = null;
            IsScanning = false;
            ScanningVolumes = false;
            IsBusy = false;
            NotifyStatsChanged();
        }
    }

    [ObservableProperty]
    private bool _isScanning;

    [RelayCommand]
    private void StopScan()
    {
        _activeScan?.Cancel();
    }

    /// <summary>
    /// Changes to IsBusy also raise CanScanVolumes and CanStartScan so that bound buttons
    /// re-evaluate.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanScanVolumes), nameof(CanStartScan))]
    private bool _isBusy;

    public bool CanStartScan => !IsBusy;
    public bool SupportsVolumeScan => !IsOfficeGroup;
    public bool CanScanVolumes => SupportsVolumeScan && !IsBusy;

    [ObservableProperty]
    private string _volumeStatus = "";

    [ObservableProperty]
    private bool _scanningVolumes;

    public Task SaveReportAsync(string path)
    {
        // Builds an anonymous snapshot. Counts taken through DetectionResult are null for items
        // never scanned, while review and directory counts read the item arrays directly.
        return Synolin.Uninstaller.Infrastructure.QueueReport.SaveAsync(path, new
        {
            ExportedAt = DateTimeOffset.Now,
            Environment.OSVersion.VersionString,
            Architecture = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString(),
            VolumeStatus,
            Applications = Apps.Select(item => new
            {
                item.DisplayName,
                item.LastChecked,
                item.StatusLabel,
                item.LastResult,
                Registrations = item.DetectionResult?.Registrations.Count,
                NeedsWindowsSettings = item.DetectionResult?.SettingsRequired,
                ReviewComponents = item.ReviewComponents.Length,
                MatchedDirectories = item.VolumePaths.Length,
                PreservedProfiles = item.DetectionResult?.PreservedProfiles.Count,
                item.RegistryCount,
                item.ServiceCount,
                item.HasOfficialUninstaller,
            }).ToArray(),
        });
    }
}

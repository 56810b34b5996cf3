/*
 * Builds the main window's view model. It creates one set of shared services (process runner,
 * registry, file system, restore manager) and passes them to the page view models. Several of
 * those pages also receive its Log and UpdateStatus callbacks, so their messages land in one log
 * and one status line. Setting SelectedTabIndex starts a page's lazy load, and OpenStorageApp and
 * the installed-apps callback switch pages by setting that index. QuickRow holds one quick-queue
 * row's state and derives its label, leftover count and retry flag from it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Synolin.Uninstaller.Domain;
using Synolin.Uninstaller.Domain.DeepScan;
using Synolin.Uninstaller.Domain.Models;
using Synolin.Uninstaller.Infrastructure;

namespace Synolin.Uninstaller.ViewModels;

/// <summary>
/// Điểm nối giữa binding trong View và deep cleaner trong Domain layer.
/// </summary>
public partial class MainViewModel : ObservableObject
{
    public InstalledAppsViewModel InstalledApps { get; }
    public StoreAppsViewModel StoreApps { get; }
    public SpecializedCleanersViewModel SpecializedCleaners { get; }
    public SpecializedCleanersViewModel SecurityCleaners { get; }
    public StorageOverviewViewModel Overview { get; }
    public SystemAppsViewModel SystemApps { get; }
    public StartupManagerViewModel StartupManager { get; }
    /// <summary>
    /// Built with its own parameterless constructor, so unlike the other pages it shares none of
    /// the services created in the constructor.
    /// </summary>
    public BrowserAddonsViewModel BrowserAddons { get; } = new();

    /// <summary>
    /// Prefers the informational version and falls back to the assembly version cut to three parts.
    /// Any text from the first '+' onward is dropped, so build metadata appended after a '+' never
    /// shows in the badge or footer.
    /// </summary>
    public string AppVersion { get; } = (Assembly.GetExecutingAssembly()
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? Assembly.GetExecutingAssembly().GetName().Version!.ToString(3)).Split('+')[0];

    public string AppVersionBadge => $"v{AppVersion}";
    public string FooterVersionText => $"Synolin Uninstaller v{AppVersion}";

    private readonly ISystemRestoreManager _systemRestoreManager;

    [ObservableProperty]
    private int _selectedTabIndex;

    [ObservableProperty]
    private bool _isBusy;

    public ObservableCollection<string> LogEntries { get; } = [];

    [ObservableProperty]
    private string _statusMessage = "Sẵn sàng";

    [ObservableProperty]
    private bool _isStatusError;

    [ObservableProperty]
    private bool _isDarkTheme;

    /// <summary>
    /// Computed from IsDarkTheme with no generated change notification, so ToggleTheme raises it by
    /// hand.
    /// </summary>
    public string ThemeIconPath => IsDarkTheme
        ? "M12 7c-2.76 0-5 2.24-5 5s2.24 5 5 5 5-2.24 5-5-2.24-5-5-5zM2 13h2c.55 0 1-.45 1-1s-.45-1-1-1H2c-.55 0-1 .45-1 1s.45 1 1 1zm18 0h2c.55 0 1-.45 1-1s-.45-1-1-1h-2c-.55 0-1 .45-1 1s.45 1 1 1zM11 2v2c0 .55.45 1 1 1s1-.45 1-1V2c0-.55-.45-1-1-1s-1 .45-1 1zm0 18v2c0 .55.45 1 1 1s1-.45 1-1v-2c0-.55-.45-1-1-1s-1 .45-1 1zM5.99 4.58a.996.996 0 0 0-1.41 0 .996.996 0 0 0 0 1.41l1.06 1.06c.39.39 1.03.39 1.41 0s.39-1.03 0-1.41L5.99 4.58zm12.37 12.37a.996.996 0 0 0-1.41 0 .996.996 0 0 0 0 1.41l1.06 1.06c.39.39 1.03.39 1.41 0s.39-1.03 0-1.41l-1.06-1.06zm1.06-10.96a.996.996 0 0 0 0-1.41.996.996 0 0 0-1.41 0l-1.06 1.06c-.39.39-.39 1.03 0 1.41s1.03.39 1.41 0l1.06-1.06zM7.05 18.36a.996.996 0 0 0 0-1.41.996.996 0 0 0-1.41 0l-1.06 1.06c-.39.39-.39 1.03 0 1.41s1.03.39 1.41 0l1.06-1.06z"
        : "M12.3 2a10 10 0 0 0-.19 14 9.92 9.92 0 0 0 7.9 3.89c.35 0 .69-.02 1.03-.06A10 10 0 1 1 12.3 2z";

    /// <summary>
    /// Routes every status change from the page view models through one place. A message starting
    /// with one of the failure prefixes "Không thể" or "Lỗi" (case-insensitive) turns on
    /// IsStatusError, and any other message turns it off.
    /// </summary>
    private void UpdateStatus(string message)
    {
        StatusMessage = message;
        IsStatusError = message.StartsWith("Không thể", StringComparison.OrdinalIgnoreCase)
            || message.StartsWith("Lỗi", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The index is cast straight to Page, so the tab order must match the enum order. Each load is
    /// started but not awaited, so the tab switch returns at once. Installed has no case, so
    /// switching to it starts no load; it is loaded in InitializeAsync. An index outside the enum
    /// does nothing.
    /// </summary>
    partial void OnSelectedTabIndexChanged(int value)
    {
        switch ((Page)value)
        {
            case Page.Overview:
                Overview.RefreshAsync();
                break;
            case Page.Store:
                StoreApps.EnsureLoadedAsync();
                break;
            case Page.System:
                SystemApps.EnsureLoadedAsync();
                break;
            case Page.Security:
                SecurityCleaners.EnsureScannedAsync();
                break;
            case Page.Office:
                SpecializedCleaners.EnsureScannedAsync();
                break;
            case Page.Startup:
                StartupManager.EnsureLoadedAsync();
                break;
            case Page.Addons:
                BrowserAddons.RefreshCommand.ExecuteAsync(null);
                break;
        }
    }

    /// <summary>
    /// Jumps from an overview entry to the page that owns it and filters that page to the app's
    /// name. Setting SelectedTabIndex first triggers that page's load before the search text is
    /// applied.
    /// </summary>
    [RelayCommand]
    private void OpenStorageApp(StorageApp? app)
    {
        if (app is null)
            return;

        switch (app.Group)
        {
            case StorageGroup.Store:
                SelectedTabIndex = (int)Page.Store;
                StoreApps.SearchText = app.Name;
                break;
            case StorageGroup.System:
                SelectedTabIndex = (int)Page.System;
                SystemApps.SearchText = app.Name;
                break;
            // Only an antivirus entry with a target goes to the Security page; one without a
            // target falls through to the installed-programs default.
            case StorageGroup.Antivirus when app.Target is { } antivirusTarget:
                SelectedTabIndex = (int)Page.Security;
                SecurityCleaners.FocusApp(antivirusTarget);
                break;
            default:
                SelectedTabIndex = (int)Page.Installed;
                // Filters are cleared first, so a leftover filter cannot hide the app being
                // searched for.
                InstalledApps.ResetFilters();
                InstalledApps.SearchText = app.Name;
                break;
        }
    }

    /// <summary>
    /// Backs the parameterless constructor. Confirm returns false and every picker or dialog
    /// returns null, so any action needing confirmation or input is declined.
    /// </summary>
    private sealed class DesignNoOpDialogService : IUninstallerDialogService
    {
        public void ShowQuickQueue(QuickQueueViewModel queue) { }
        public bool Confirm(string title, string message, bool isDanger = false) => false;
        public void ShowInfo(string title, string message) { }
        public Task<IReadOnlyList<LeftoverItem>?> ShowLeftoverScanDialogAsync(string appName, IReadOnlyList<LeftoverItem> items) => Task.FromResult<IReadOnlyList<LeftoverItem>?>(null);
        public ForcedUninstallInput? ShowForcedUninstallDialog(InstalledProgram? program = null) => null;
        public DeepUninstallOptions? ShowDeepUninstallOptions(IReadOnlyList<string> applicationNames) => null;
        public string? PickFolder(string title) => null;
        public string? PickExecutableFile(string title) => null;
    }

    public MainViewModel() : this(new DesignNoOpDialogService())
    {
    }

    /// <summary>
    /// Each service is created once and shared, so all pages run processes and touch the registry
    /// through the same instances.
    /// </summary>
    public MainViewModel(IUninstallerDialogService dialogService)
    {
        var processRunner = new ProcessRunner();
        var registryManager = new RegistryManager();
        var fileSystemManager = new FileSystemManager();
        _systemRestoreManager = new SystemRestoreManager();
        var bootModeManager = new BootModeManager();
        var scanEnvironment = new WindowsScanEnvironment(registryManager, fileSystemManager);
        var scanner = new LeftoverScannerEngine(scanEnvironment);
        var cleaner = new LeftoverCleanerService(registryManager, new RecoveryVault(), processRunner);
        var programsRepository = new InstalledProgramsRepository();
        var storeAppsRepository = new AppxPackageRepository(processRunner, fileSystemManager);

        Overview = new StorageOverviewViewModel(new StorageInventoryRepository(programsRepository, storeAppsRepository));
        SystemApps = new SystemAppsViewModel(programsRepository, storeAppsRepository);
        // The same class is built twice. With officeOnly true it serves the Office page, and with
        // false it serves the Security page.
        SpecializedCleaners = new SpecializedCleanersViewModel(
            processRunner,
            registryManager,
            fileSystemManager,
            _systemRestoreManager,
            bootModeManager,
            dialogService,
            Log,
            UpdateStatus,
            officeOnly: true);
        SecurityCleaners = new SpecializedCleanersViewModel(
            processRunner,
            registryManager,
            fileSystemManager,
            _systemRestoreManager,
            bootModeManager,
            dialogService,
            Log,
            UpdateStatus,
            officeOnly: false);
        var startupRepository = new StartupRepository(registryManager, fileSystemManager);
        InstalledApps = new InstalledAppsViewModel(
            programsRepository,
            scanner,
            cleaner,
            processRunner,
            _systemRestoreManager,
            dialogService,
            Log,
            UpdateStatus,
            targetApp =>
            {
                bool wpsTarget = targetApp == TargetApp.WpsOffice;
                SelectedTabIndex = wpsTarget ? (int)Page.Office : (int)Page.Security;
                var target = wpsTarget ? SpecializedCleaners : SecurityCleaners;
                target.FocusApp(targetApp);
                target.EnsureScannedAsync();
            });
        StoreApps = new StoreAppsViewModel(storeAppsRepository, dialogService, Log, UpdateStatus);
        StartupManager = new StartupManagerViewModel(startupRepository, dialogService, Log, UpdateStatus);
    }

    [RelayCommand]
    public async Task InitializeAsync()
    {
        Log($"Khởi động Synolin Uninstaller v{AppVersion}.");
        // The installed-programs list and the storage overview load at the same time, and the
        // command finishes when both are done.
        await Task.WhenAll(InstalledApps.LoadAsync(), Overview.RefreshAsync());
    }

    [RelayCommand]
    public void ToggleTheme()
    {
        IsDarkTheme = !IsDarkTheme;
        App.ApplyWorkspaceTheme(IsDarkTheme);
        OnPropertyChanged(nameof(ThemeIconPath));
        Log(IsDarkTheme ? "Chuyển sang giao diện Tối." : "Chuyển sang giao diện Sáng.");
    }

    [RelayCommand]
    public async Task CreateRestorePointAsync()
    {
        // The IsBusy guard ignores a second request while one is running.
        if (IsBusy) return;
        IsBusy = true;
        StatusMessage = "Đang tạo điểm khôi phục...";
        Log("Đang tạo System Restore Point...");
        try
        {
            bool success = await _systemRestoreManager.CreateRestorePointAsync("Synolin Uninstaller Backup");
            Log(success ? "Đã tạo System Restore Point thành công." : "Không thể tạo System Restore Point.");
            // On failure the message starts with "Không thể", so UpdateStatus marks the status as
            // an error.
            UpdateStatus(success ? "Tạo điểm khôi phục thành công" : "Không thể tạo điểm khôi phục");
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    public void ClearLog() => LogEntries.Clear();

    [RelayCommand]
    public void CopyLog()
    {
        // An empty log leaves the clipboard untouched.
        if (LogEntries.Count == 0) return;
        try
        {
            System.Windows.Clipboard.SetText(string.Join(Environment.NewLine, LogEntries));
            // The confirmation is logged after the copy, so it is not part of the copied text.
            Log("Đã sao chép nhật ký vào bộ nhớ tạm.");
        }
        catch (Exception ex)
        {
            // A clipboard failure is only written to the log; the status line is left unchanged.
            Log("Lỗi khi sao chép: " + ex.Message);
        }
    }

    /// <summary>
    /// Values map to tab indexes in declaration order, Overview = 0 through Addons = 7.
    /// </summary>
    private enum Page { Overview, Installed, Store, System, Security, Office, Startup, Addons }

    /// <summary>
    /// Public so other code can write into the shared log; each line is prefixed with the local
    /// time as HH:mm:ss.
    /// </summary>
    public void Log(string message)
    {
        string line = $"[{DateTime.Now:HH:mm:ss}] {message}";

        if (System.Windows.Application.Current?.Dispatcher is not null)
        {
            // Invoke is synchronous, so the entry is added on the UI thread that owns the bound
            // collection before Log returns.
            System.Windows.Application.Current.Dispatcher.Invoke(() => LogEntries.Add(line));
        }
        else
        {
            // Without a running WPF application (for example in the designer), there is no
            // dispatcher to marshal to and the entry is added directly.
            LogEntries.Add(line);
        }
    }
}

public partial class QuickRow(InstalledProgramItemViewModel source) : ObservableObject
{
    public InstalledProgramItemViewModel Source { get; } = source;

    /// <summary>
    /// A state change also raises Label, so the displayed text follows it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Label))]
    private QueueState _state;

    [ObservableProperty]
    private string _detail = "";

    [ObservableProperty]
    private string _mode = "";

    /// <summary>
    /// Replacing the list also raises Count; changes inside the list are not observed.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Count))]
    private IReadOnlyList<LeftoverItem> _leftovers = [];

    /// <summary>
    /// A plain property with no change notification.
    /// </summary>
    public ScanScope ScanDepth { get; set; }
    public int Count => Leftovers.Count;
    /// <summary>
    /// Failed, Unverified and Stopped rows can be retried; Verified, Cancelled, Skipped, Restart,
    /// Waiting and Running rows cannot.
    /// </summary>
    public bool Retryable => State is QueueState.Failed or QueueState.Unverified or QueueState.Stopped;
    public string Label => State switch
    {
        QueueState.Waiting => "Chờ gỡ",
        QueueState.Running => "Đang xử lý",
        QueueState.Verified => "Đã gỡ",
        QueueState.Failed => "Lỗi",
        QueueState.Cancelled => "Đã huỷ",
        QueueState.Restart => "Cần khởi động lại",
        QueueState.Skipped => "Đã bỏ qua",
        QueueState.Unverified => "Chưa xác minh",
        _ => "Đã dừng",
    };
}

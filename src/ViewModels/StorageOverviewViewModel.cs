/*
 * Turns drive inventory from a storage repository into screen data. RefreshAsync reads the drives,
 * reselects the previous drive by name or falls back to the first, and shows any failure as text.
 * Changing the selected drive raises change notices for the usage breakdown and the top-app list,
 * which are rebuilt from that drive's apps on each read. App and package wrappers resolve icons:
 * apps fall back through an image file, a shell icon and a generated symbol, and a package logo is
 * loaded only once.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Synolin.Uninstaller.Domain.Models;
using Synolin.Uninstaller.Infrastructure;
using Synolin.Uninstaller.Views;

namespace Synolin.Uninstaller.ViewModels;

public sealed record StorageBreakdown(string Name, string Size, double Percent)
{
    /// <summary>
    /// Shows at most one decimal, so 12.34 becomes 12.3% and 50 becomes 50%.
    /// </summary>
    public string PercentLabel => $"{Percent:0.#}%";
}

public sealed class TopStorageAppViewModel(StorageApp app)
{
    public StorageApp App { get; } = app;
    public string Name => App.Name;
    public string SizeLabel => App.SizeLabel;
    /// <summary>
    /// This is not cached, so each read repeats the lookup. System apps pass no path to the shell
    /// lookup.
    /// </summary>
    public System.Windows.Media.ImageSource Icon =>
        ShellIconExtractor.LoadImageFile(App.IconPath) ??

        ShellIconExtractor.GetIcon(
            App.IconPath,
            App.Group == StorageGroup.System ? null : App.Path
        ) ??
        ProgramSymbols.For(Name, App.Group == StorageGroup.System, false);
}

public partial class StorageOverviewViewModel : ObservableObject
{
    private readonly StorageInventoryRepository _repository;
    [ObservableProperty] IReadOnlyList<DriveStorage> _drives = [];
    /// <summary>
    /// Breakdown and LargestApps are computed on read, so they depend on these notices to refresh
    /// the view.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Breakdown), nameof(LargestApps))]
    DriveStorage? _selectedDrive;
    [ObservableProperty] bool _isLoading;
    [ObservableProperty] string _errorMessage = string.Empty;

    public StorageOverviewViewModel(StorageInventoryRepository repository) => _repository = repository;

    public IReadOnlyList<TopStorageAppViewModel> LargestApps
        => SelectedDrive?.Apps.Take(5).Select(app => new TopStorageAppViewModel(app)).ToArray() ?? [];

    public IReadOnlyList<StorageBreakdown> Breakdown
    {
        get
        {
            // A missing drive or a zero capacity returns an empty list, which also keeps the
            // percent division below from dividing by zero.
            if (SelectedDrive is not { Capacity: > 0 } drive) return [];
            var groups = new[]
            {
                (StorageGroup.Installed, "Ứng dụng đã cài"),
                (StorageGroup.Store, "Ứng dụng Store"),
                (StorageGroup.System, "Ứng dụng hệ thống"),
                (StorageGroup.Antivirus, "Antivirus và Cốc Cốc")
            }.Select(group => (group.Item2, Bytes: drive.Apps.Where(app => app.Group == group.Item1).Sum(app => app.EstimatedBytes))).ToList();
            var groupTotal = groups.Sum(row => row.Bytes);
            // The unclassified row appears only when the grouped apps fit within used space. For
            // example, 100 GB used with 70 GB grouped adds a 30 GB row, but 110 GB grouped adds
            // none.
            if (groupTotal <= drive.Used) groups.Add(("Dung lượng chưa phân loại", drive.Used - groupTotal));
            // Percent is measured against total capacity, not used space, so 30 GB on a 120 GB
            // drive shows 25%.
            return groups.Select(row => new StorageBreakdown(row.Item1, DriveStorage.FormatBytes(row.Bytes), 100.0 * row.Bytes / drive.Capacity)).ToArray();
        }
    }

    [RelayCommand]
    public async Task RefreshAsync()
    {
        // If a refresh is already running, further calls return at once.
        if (IsLoading) return;
        IsLoading = true;
        ErrorMessage = string.Empty;
        try
        {
            // The name is captured before Drives is replaced, so the same drive can be found again
            // in the new list.
            var selectedName = SelectedDrive?.Name;
            Drives = await _repository.ReadAsync();
            SelectedDrive = Drives.FirstOrDefault(drive => drive.Name == selectedName) ?? Drives.FirstOrDefault();
            if (SelectedDrive is null) ErrorMessage = "Không tìm thấy ổ đĩa sẵn sàng.";
        }
        catch (Exception exception)
        {
            ErrorMessage = exception.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }
}

public partial class StorePackageItemViewModel(StorePackageItem package) : ObservableObject
{
    private bool _iconLoaded;
    private System.Windows.Media.ImageSource? _icon;

    public StorePackageItem Package { get; } = package;

    public string DisplayName => Package.DisplayName;
    public string PackageName => Package.Name;
    public string Publisher => Package.Publisher;
    public string Version => Package.Version;
    public string PackageFullName => Package.PackageFullName;
    public bool IsMicrosoft => Package.IsMicrosoft;
    public string OriginLabel => Package.IsMicrosoft ? "Microsoft" : "Cài thêm";
    public string OriginBadgeBg => Package.IsMicrosoft ? "#2864748B" : "#284CC2F0";
    public string OriginBadgeFg => Package.IsMicrosoft ? "#A2AABB" : "#4CC2F0";

    // Logo is loaded lazily, on first access.
    public System.Windows.Media.ImageSource? Icon
    {
        get
        {
            if (!_iconLoaded)
            {
                // The flag, not a null check, marks the attempt, so a logo that fails to load is
                // not retried on later reads.
                _iconLoaded = true;
                _icon = ShellIconExtractor.LoadImageFile(Package.LogoPath);
            }
            return _icon;
        }
    }

    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private bool _isBusy;
}

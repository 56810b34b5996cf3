/*
 * Loads Store packages from the repository into Items and shows them through the default
 * collection view of Items, filtered by FilterMode and SearchText, while each item's
 * PropertyChanged keeps the selection counts current. Removal runs from RemoveConfirmedAsync,
 * which asks for confirmation, to RemoveBatchAsync, which removes packages one at a time, and then
 * to ReviewPackageDataAsync, which offers any leftover data for deletion. IsLoading and IsBusy are
 * checked at each entry point so that loading and removal never overlap. Derived properties such
 * as IsEmpty and SelectedCount are computed when read, so every change to the list raises their
 * notifications by hand.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Synolin.Uninstaller.Domain.DeepScan;
using Synolin.Uninstaller.Domain.Models;
using Synolin.Uninstaller.Infrastructure;

namespace Synolin.Uninstaller.ViewModels;

public partial class StoreAppsViewModel : ObservableObject
{
    private readonly AppxPackageRepository _repository;
    private readonly IUninstallerDialogService _dialogService;
    private readonly Action<string> _log;
    private readonly Action<string> _setStatus;
    /// <summary>
    /// Set only after a successful load, so a failed load is tried again by the next
    /// EnsureLoadedAsync call.
    /// </summary>
    private bool _loadedOnce;

    [ObservableProperty]
    private string searchText = string.Empty;

    [ObservableProperty]
    private StorePackageItemViewModel? selectedItem;

    [ObservableProperty]
    private StoreFilterMode filterMode = StoreFilterMode.All;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    private bool isLoading;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    private string errorMessage = string.Empty;

    public StoreAppsViewModel(
        AppxPackageRepository repository, IUninstallerDialogService dialogService,
        Action<string> log, Action<string> setStatus)
    {
        _repository = repository;
        _dialogService = dialogService;
        _log = log;
        _setStatus = setStatus;
        // The view wraps Items, so additions and removals show up in it, but the filter is only
        // re-evaluated when Refresh is called.
        FilteredItems = CollectionViewSource.GetDefaultView(Items);
        FilteredItems.Filter = FilterPredicate;
    }

    public ObservableCollection<StorePackageItemViewModel> Items { get; } = new();
    public ICollectionView FilteredItems { get; }
    public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);
    /// <summary>
    /// FilteredItems raises no change notification of its own, so every method that refreshes or
    /// changes the list raises IsEmpty explicitly.
    /// </summary>
    public bool IsEmpty => !IsLoading && !HasError && FilteredItems.IsEmpty;
    public int TotalCount => Items.Count;
    public int SelectedCount => Items.Count(item => item.IsSelected);
    public bool HasSelection => SelectedCount > 0;
    /// <summary>
    /// The count is appended only when something is selected: three checked items give the label
    /// with "(3)".
    /// </summary>
    public string SelectedActionText => SelectedCount <= 0 ? "Gỡ đã chọn" : $"Gỡ đã chọn ({SelectedCount})";

    public async Task EnsureLoadedAsync()
    {
        if (_loadedOnce || IsLoading) return;
        await RefreshAsync();
    }

    private bool FilterPredicate(object obj)
    {
        if (obj is not StorePackageItemViewModel item) return false;
        // The mode filter runs before the search; All lets both Microsoft and non-Microsoft items
        // through.
        if (FilterMode == StoreFilterMode.ThirdParty && item.IsMicrosoft) return false;
        if (FilterMode == StoreFilterMode.Microsoft && !item.IsMicrosoft) return false;
        // The search text is trimmed and matched case-insensitively as a substring: "  cam "
        // becomes "cam" and matches a DisplayName of "Camera".
        if (string.IsNullOrWhiteSpace(SearchText)) return true;
        var token = SearchText.Trim();
        return item.DisplayName.Contains(token, StringComparison.OrdinalIgnoreCase)
               || item.PackageName.Contains(token, StringComparison.OrdinalIgnoreCase)
               || item.Publisher.Contains(token, StringComparison.OrdinalIgnoreCase);
    }

    [RelayCommand]
    public void SetFilter(string mode)
    {
        // Any unrecognized mode string, including null, falls back to All.
        FilterMode = mode switch
        {
            "ThirdParty" => StoreFilterMode.ThirdParty,
            "Microsoft" => StoreFilterMode.Microsoft,
            _ => StoreFilterMode.All
        };
        // Assigning FilterMode does not re-run the filter, so the view is refreshed here; unlike a
        // search change, SelectedItem is not revalidated.
        FilteredItems.Refresh();
        OnPropertyChanged(nameof(IsEmpty));
    }

    [RelayCommand]
    public async Task RefreshAsync()
    {
        if (IsLoading || IsBusy) return;
        IsLoading = true;
        ErrorMessage = string.Empty;
        _setStatus("Đang tải danh sách ứng dụng Microsoft Store...");

        try
        {
            // The load is awaited before Items is cleared, so if it throws, the previous list
            // stays in place.
            var packages = await _repository.LoadPackagesAsync();
            Items.Clear();
            foreach (var package in packages)
            {
                var viewModel = new StorePackageItemViewModel(package);
                // Ties checkbox changes on each item to the count, flag and button-label
                // notifications.
                viewModel.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(StorePackageItemViewModel.IsSelected)) NotifySelectionChanged(); };
                Items.Add(viewModel);
            }
            _loadedOnce = true;
            // After a reload, the first item that passes the current filter becomes selected, or
            // null if none passes.
            SelectedItem = FilteredItems.OfType<StorePackageItemViewModel>().FirstOrDefault();
            OnPropertyChanged(nameof(TotalCount));
            NotifySelectionChanged();
            OnPropertyChanged(nameof(IsEmpty));
            _log($"Đã tải {Items.Count} gói ứng dụng Microsoft Store.");
            _setStatus("Sẵn sàng");
        }
        catch (Exception ex)
        {
            // A non-blank message makes HasError true, and IsEmpty becomes false, so the error
            // shows instead of the empty state.
            ErrorMessage = ex.Message;
            _log("Lỗi đọc danh sách Microsoft Store: " + ex.Message);
            _setStatus("Không thể tải ứng dụng Store");
        }
        finally
        {
            IsLoading = false;
            OnPropertyChanged(nameof(IsEmpty));
        }
    }

    [RelayCommand]
    public void SelectAllVisible()
    {
        // Only items that pass the current filter are checked; hidden items keep their current
        // state.
        foreach (var item in FilteredItems.OfType<StorePackageItemViewModel>())
            item.IsSelected = true;
        NotifySelectionChanged();
    }

    [RelayCommand]
    public void ClearSelection()
    {
        // Unlike SelectAllVisible, this clears every item, including those hidden by the filter.
        foreach (var item in Items) item.IsSelected = false;
        NotifySelectionChanged();
    }

    /// <summary>
    /// Single removal skips the leftover-data review; the WithReview and selected-items paths offer
    /// it.
    /// </summary>
    [RelayCommand]
    public Task RemoveSingleAsync(StorePackageItemViewModel? item)
        => item is null ? Task.CompletedTask : RemoveConfirmedAsync([item], reviewData: false);

    [RelayCommand]
    public Task RemoveSingleWithReviewAsync(StorePackageItemViewModel? item)
        => item is null ? Task.CompletedTask : RemoveConfirmedAsync([item], reviewData: true);

    [RelayCommand]
    public Task RemoveSelectedAsync()
        => RemoveConfirmedAsync(
            Items.Where(item => item.IsSelected).ToArray(),
            reviewData: true);

    private async Task RemoveConfirmedAsync(IReadOnlyList<StorePackageItemViewModel> targets, bool reviewData)
    {
        // Returns before showing a dialog when an operation is running or there is nothing to
        // remove.
        if (IsBusy || IsLoading || targets.Count == 0) return;
        var names = string.Join(Environment.NewLine, targets.Select(item => "• " + item.DisplayName));
        var message = $"Gỡ {targets.Count} gói đã chọn?{Environment.NewLine}{Environment.NewLine}{names}";
        if (!_dialogService.Confirm("Gỡ ứng dụng Store", message, true))
            return;
        await RemoveBatchAsync(targets, reviewData);
    }

    private async Task RemoveBatchAsync(IReadOnlyList<StorePackageItemViewModel> targets, bool reviewData)
    {
        IsBusy = true;
        var removed = 0;
        // Maps each offered leftover entry back to its package, so that entries chosen in the
        // dialog can be resolved to packages.
        var residuals = new Dictionary<LeftoverItem, StorePackageItem>();
        try
        {
            foreach (var item in targets)
            {
                item.IsBusy = true;
                _setStatus("Đang gỡ gói Store: " + item.DisplayName + "...");
                // Packages are removed one at a time; a failure returned in the tuple is logged
                // and the loop moves on to the next target.
                var (success, error) = await _repository.RemovePackageAsync(item.Package);
                item.IsBusy = false;
                if (success)
                {
                    removed++;
                    Items.Remove(item);
                    _log("Đã gỡ gói Store: " + item.DisplayName);
                    // The data folder is looked up only after a successful removal and only when
                    // review was requested.
                    if (reviewData && _repository.FindPackageData(item.Package) is { } dataPath)
                        residuals.Add(new LeftoverItem { PathOrKey = dataPath, Kind = LeftoverKind.Directory, Confidence = LeftoverConfidence.Medium }, item.Package);
                }
                else
                {
                    _log("Không thể gỡ " + item.DisplayName + ": " + error);
                }
            }
            // All collected leftovers are offered in a single dialog once the whole batch has
            // finished.
            await ReviewPackageDataAsync(residuals);
            if (SelectedItem is null) SelectedItem = FilteredItems.OfType<StorePackageItemViewModel>().FirstOrDefault();
            OnPropertyChanged(nameof(TotalCount));
            NotifySelectionChanged();
            OnPropertyChanged(nameof(IsEmpty));
            // For example, two successes out of three targets report "2/3".
            _setStatus($"Đã gỡ {removed}/{targets.Count} ứng dụng Store");
        }
        finally
        {
            // Clears the busy flag even when removal or review throws.
            IsBusy = false;
        }
    }

    private async Task ReviewPackageDataAsync(Dictionary<LeftoverItem, StorePackageItem> residuals)
    {
        if (residuals.Count == 0) return;
        var selected = await _dialogService.ShowLeftoverScanDialogAsync(
            "ứng dụng Store", residuals.Keys.ToArray());
        // A null result from the dialog is treated as nothing selected.
        foreach (var leftover in selected ?? [])
        {
            // Entries that are not keys in the map are skipped.
            if (!residuals.TryGetValue(leftover, out var package)) continue;
            // Each package has its own try block, so one failed deletion does not stop the rest.
            try
            {
                var success = await _repository.RemovePackageDataAsync(package);
                _log(success
                    ? "Đã xử lý dữ liệu tàn dư của " + package.DisplayName + "."
                    : "Không thể xóa dữ liệu của " + package.DisplayName + ".");
            }
            catch (Exception ex)
            {
                _log("Không thể xóa dữ liệu của " + package.DisplayName + ": " + ex.Message);
            }
        }
    }

    /// <summary>
    /// These properties count Items again on every read, so raising their notifications is enough
    /// to update the bound UI.
    /// </summary>
    private void NotifySelectionChanged()
    {
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(SelectedActionText));
    }

    partial void OnSearchTextChanged(string value)
    {
        FilteredItems.Refresh();
        // Keeps the current selection if it is still visible; otherwise moves to the first visible
        // item, or null when none remain.
        if (SelectedItem is null || !FilteredItems.Contains(SelectedItem))
            SelectedItem = FilteredItems.OfType<StorePackageItemViewModel>().FirstOrDefault();
        OnPropertyChanged(nameof(IsEmpty));
    }
}

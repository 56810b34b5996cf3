/*
 * Drives the startup page. RefreshAsync loads entries from the repository on a worker thread and
 * wraps each one in a row view model. It subscribes to each row's change events so the marked
 * count and labels stay current. A default collection view over Items applies the status filter
 * and a trimmed, case-insensitive search. That view must be refreshed by hand whenever FilterMode,
 * SearchText or a row's enabled state changes. The toggle and delete commands call the repository
 * one row at a time and update rows and counts only where the repository reports success.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Synolin.Uninstaller.Domain.Models;
using Synolin.Uninstaller.Infrastructure;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Data;

namespace Synolin.Uninstaller.ViewModels;

/// <summary>
/// View model for the Startup Manager page. Lists every program configured
/// to run automatically with Windows and lets the user enable, disable or
/// permanently remove those entries.
/// </summary>
public partial class StartupManagerViewModel : ObservableObject
{
    private readonly StartupRepository _repository;
    private readonly IUninstallerDialogService _dialogService;
    private readonly Action<string> _log;
    private readonly Action<string> _setStatus;

    /// <summary>
    /// Set only after a load succeeds. A failed first load is therefore retried by the next
    /// EnsureLoadedAsync call, while later calls skip reloading.
    /// </summary>
    private bool _loadedOnce;

    [ObservableProperty] private StartupEntryViewModel? _selectedItem;
    /// <summary>
    /// Assigning this alone does not re-filter; SetFilter refreshes the view after setting it.
    /// </summary>
    [ObservableProperty] private StartupFilterMode _filterMode;
    /// <summary>
    /// IsEmpty depends on this, so the empty state stays hidden while a load is running.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    [ObservableProperty] private bool _isLoading;

    [NotifyPropertyChangedFor(nameof(HasError))]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    [ObservableProperty] private string _errorMessage = string.Empty;

    public StartupManagerViewModel(
        StartupRepository repository,
        IUninstallerDialogService dialogService,
        Action<string> log,
        Action<string> setStatus)
    {
        _repository = repository;
        _dialogService = dialogService;
        _log = log;
        _setStatus = setStatus;

        // The default view is the one WPF uses when a control binds straight to Items, so this
        // filter applies to those bindings too.
        FilteredItems = CollectionViewSource.GetDefaultView(Items);
        FilteredItems.Filter = FilterPredicate;
    }

    /// <summary>Items filtered by <see cref="FilterMode"/> and <see cref="SearchText"/>.</summary>
    public ICollectionView FilteredItems { get; }

    /// <summary>All entries marked for removal.</summary>
    public int MarkedCount => Items.Count(item => item.IsMarked);
    /// <summary>
    /// Counts marks across all Items, including rows hidden by the filter. For example, 3 marked
    /// rows give a count of 3 in the label.
    /// </summary>
    public string MarkedLabel => MarkedCount > 0 ? $"Xóa đã chọn ({MarkedCount})" : "Xóa đã chọn";
    public bool HasMarked => MarkedCount > 0;
    public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);
    /// <summary>
    /// FilteredItems.IsEmpty raises no notification of its own. Every method that changes the view
    /// raises IsEmpty itself.
    /// </summary>
    public bool IsEmpty => !IsLoading && !HasError && FilteredItems.IsEmpty;

    public int TotalCount => Items.Count;
    public int EnabledCount => Items.Count(i => i.IsEnabled);

    public async Task EnsureLoadedAsync()
    {
        // Skips the load if one already succeeded or one is in progress.
        if (_loadedOnce || IsLoading)
        {
            return;
        }

        await RefreshAsync();
    }

    public ObservableCollection<StartupEntryViewModel> Items { get; } = new();

    // -------------------------------------------------------------------
    // Filtering
    // -------------------------------------------------------------------

    [ObservableProperty]
    private string _searchText = string.Empty;

    private bool FilterPredicate(object obj)
    {
        if (obj is not StartupEntryViewModel entry)
        {
            return false;
        }

        // Status filter.
        if (FilterMode == StartupFilterMode.Enabled && !entry.IsEnabled)
        {
            return false;
        }

        if (FilterMode == StartupFilterMode.Disabled && entry.IsEnabled)
        {
            return false;
        }

        // Search filter.
        if (string.IsNullOrWhiteSpace(SearchText))
        {
            return true;
        }

        // Trimming makes " abc " match the same rows as "abc". A match in any one of the three
        // fields keeps the row.
        string needle = SearchText.Trim();
        return entry.Name.Contains(needle, StringComparison.OrdinalIgnoreCase)
               || entry.Publisher.Contains(needle, StringComparison.OrdinalIgnoreCase)
               || entry.Command.Contains(needle, StringComparison.OrdinalIgnoreCase);
    }

    [RelayCommand]
    public void SetFilter(string? mode)
    {
        // Null or any unrecognised string falls back to All. For example, "Foo" shows every row.
        FilterMode = mode switch
        {
            "Enabled" => StartupFilterMode.Enabled,
            "Disabled" => StartupFilterMode.Disabled,
            _ => StartupFilterMode.All,
        };

        // The view does not re-run FilterPredicate by itself when FilterMode changes.
        FilteredItems.Refresh();
        OnPropertyChanged(nameof(IsEmpty));
    }

    /// <summary>
    /// Re-reads the Startup entries from scratch.
    /// </summary>
    [RelayCommand]
    public async Task RefreshAsync()
    {
        // Guards against overlapping loads, such as a Refresh click during EnsureLoadedAsync.
        if (IsLoading)
        {
            return;
        }

        IsLoading = true;
        ErrorMessage = string.Empty;
        _setStatus("Đang tải danh sách khởi động cùng Windows...");

        try
        {
            // The repository read runs off the UI thread. The await resumes on the UI thread,
            // which is where Items is changed.
            var entries = await Task.Run(() => _repository.LoadAll());

            // Old rows are unsubscribed before being discarded, so they no longer call into this
            // view model.
            foreach (StartupEntryViewModel existing in Items)
            {
                existing.PropertyChanged -= OnItemChanged;
            }

            Items.Clear();
            foreach (StartupEntry entry in entries)
            {
                var row = new StartupEntryViewModel(entry);
                row.PropertyChanged += OnItemChanged;
                Items.Add(row);
            }

            _loadedOnce = true;
            // Picks the first row that passes the current filter, or null if none does.
            SelectedItem = FilteredItems.OfType<StartupEntryViewModel>().FirstOrDefault();
            NotifyMarked();
            OnPropertyChanged(nameof(TotalCount));
            OnPropertyChanged(nameof(EnabledCount));
            OnPropertyChanged(nameof(IsEmpty));

            _log($"Đã tải {Items.Count} mục khởi động cùng Windows.");
            _setStatus("Sẵn sàng");
        }
        catch (Exception ex)
        {
            // Items is cleared only after LoadAll returns. A failed load therefore leaves the
            // previous rows in place.
            ErrorMessage = ex.Message;
            _log("Lỗi tải danh sách Startup: " + ex.Message);
            _setStatus("Không thể tải danh sách khởi động");
        }
        finally
        {
            // Runs on success and failure alike, so the loading state is always released.
            IsLoading = false;
            OnPropertyChanged(nameof(IsEmpty));
        }
    }

    /// <summary>Enables or disables the Startup entry of the given row.</summary>
    [RelayCommand]
    public void ToggleEnabled(StartupEntryViewModel? item)
    {
        if (item is null)
        {
            return;
        }

        // The repository is changed first, and the row flips only if that succeeds.
        bool target = !item.IsEnabled;
        bool ok = _repository.SetEnabled(item.Entry, target);

        if (ok)
        {
            item.IsEnabled = target;
            OnPropertyChanged(nameof(EnabledCount));
            // The toggled row may no longer match the status filter. For example, disabling a row
            // under the Enabled filter hides it.
            FilteredItems.Refresh();
            OnPropertyChanged(nameof(IsEmpty));
            _log((target ? "Đã bật" : "Đã tắt") + " mục khởi động: " + item.Name);
        }
        else
        {
            _log("Không thể thay đổi trạng thái " + item.Name + ". Vui lòng kiểm tra quyền Administrator.");
        }
    }

    [RelayCommand]
    public void OpenLocation(StartupEntryViewModel? item)
    {
        if (item is null)
        {
            return;
        }
        StartupRepository.OpenFileLocation(item.Entry);
    }

    [RelayCommand]
    public void DeleteEntry(StartupEntryViewModel? item)
    {
        if (item is not null)
        {
            // A single row goes through the same confirmation and removal path as a bulk delete.
            DeleteEntries(new[] { item });
        }
    }

    [RelayCommand]
    public void DeleteMarked()
    {
        // ToArray takes a snapshot. DeleteEntries removes from Items while looping, which a live
        // Where query over Items would not allow.
        DeleteEntries(Items.Where(item => item.IsMarked).ToArray());
    }

    [RelayCommand]
    public void MarkVisible()
    {
        // Marks only rows that pass the current filter. Each assignment triggers OnItemChanged,
        // which refreshes the marked count.
        foreach (StartupEntryViewModel item in FilteredItems.OfType<StartupEntryViewModel>())
        {
            item.IsMarked = true;
        }
    }

    [RelayCommand]
    public void ClearMarks()
    {
        // Clears marks on every row, including rows hidden by the filter.
        foreach (StartupEntryViewModel item in Items)
        {
            item.IsMarked = false;
        }
    }

    // -------------------------------------------------------------------
    // Deletion
    // -------------------------------------------------------------------

    private void DeleteEntries(IReadOnlyList<StartupEntryViewModel> targets)
    {
        // Does nothing during a load or for an empty list, so no dialog is shown.
        if (IsLoading || targets.Count == 0)
        {
            return;
        }

        // Builds one bullet line per target, showing its name and source, for the confirmation
        // text.
        string list = string.Join(Environment.NewLine, targets.Select(item => $"• {item.Name} ({item.SourceLabel})"));

        // Nothing is deleted unless the user confirms.
        if (!_dialogService.Confirm(
                "Xóa mục khởi động",
                $"Xóa {targets.Count} mục?{Environment.NewLine}{Environment.NewLine}{list}",
                true))
        {
            return;
        }

        // For example, 3 targets with one failed delete report 2/3 in the status.
        int operations = targets.Count;
        int removed = 0;
        foreach (StartupEntryViewModel target in targets)
        {
            bool ok = _repository.DeleteEntry(target.Entry);

            if (ok)
            {
                // The row is unsubscribed before removal, so it no longer raises mark updates
                // here.
                target.PropertyChanged -= OnItemChanged;
                Items.Remove(target);
                removed++;
                _log("Đã xóa mục khởi động: " + target.Name);
            }
            else
            {
                _log("Không xóa được mục khởi động " + target.Name + ".");
            }
        }

        OnPropertyChanged(nameof(TotalCount));
        OnPropertyChanged(nameof(EnabledCount));
        OnPropertyChanged(nameof(IsEmpty));
        NotifyMarked();

        // An existing selection is left alone; a new row is picked only when none is set.
        if (SelectedItem is null)
        {
            SelectedItem = FilteredItems.OfType<StartupEntryViewModel>().FirstOrDefault();
        }

        _setStatus($"Đã xóa {removed}/{operations} mục khởi động.");
    }

    /// <summary>
    /// Only mark changes are handled here. Enabled changes are followed up directly in
    /// ToggleEnabled.
    /// </summary>
    private void OnItemChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(StartupEntryViewModel.IsMarked))
        {
            NotifyMarked();
        }
    }

    private void NotifyMarked()
    {
        OnPropertyChanged(nameof(HasMarked));
        OnPropertyChanged(nameof(MarkedCount));
        OnPropertyChanged(nameof(MarkedLabel));
    }

    /// <summary>
    /// This generated hook runs after SearchText changes, so each edit re-filters the view.
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        FilteredItems.Refresh();
        OnPropertyChanged(nameof(IsEmpty));
    }
}

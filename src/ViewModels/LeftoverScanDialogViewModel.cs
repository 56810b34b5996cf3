/*
 * Wraps scanned leftover items in selectable view models, groups them for display and derives
 * counts, sizes and labels from the current selection. The constructor subscribes to each
 * wrapper's change events, so a toggle refreshes the selection-dependent properties. The
 * bulk-select commands and GetSelectedItems read and write the same Items collection that the
 * grouped view is built on.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Synolin.Uninstaller.Domain.DeepScan;
using System.Linq;

namespace Synolin.Uninstaller.ViewModels;

/// <summary>
/// ViewModel for the leftover-cleanup dialog. Wraps each scanned item in a
/// <see cref="SelectableLeftoverItemViewModel"/> with a mutable IsSelected flag,
/// exposes them as a collection view grouped by display type, and exposes
/// the subset of actions the toolbar needs (select all / none / high
/// confidence only, and the confirm button label which changes depending on
/// whether anything is selected).
/// </summary>
public partial class LeftoverScanDialogViewModel : ObservableObject
{
    public string AppName { get; }
    public ICollectionView Groups { get; }
    /// <summary>
    /// Holds the items in input order, and the grouped view and every count read from it; items are
    /// only added in the constructor.
    /// </summary>
    public ObservableCollection<SelectableLeftoverItemViewModel> Items { get; } = [];

    public LeftoverScanDialogViewModel(string appName, IReadOnlyList<LeftoverItem> items)
    {
        AppName = appName;
        foreach (var item in items)
        {
            var vm = new SelectableLeftoverItemViewModel(item);
            // Only IsSelected changes matter here, because the other derived properties do not
            // depend on selection.
            vm.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(SelectableLeftoverItemViewModel.IsSelected))
                    NotifySelectionChanged();
            };
            Items.Add(vm);
        }

        Groups = new ListCollectionView(Items);
        // The grouping binds to a property named DisplayType on each wrapper, matched by string at
        // runtime.
        Groups.GroupDescriptions.Add(new PropertyGroupDescription("DisplayType"));
    }

    /// <summary>
    /// Any registry item selects the registry label; otherwise an all-file-system list picks the
    /// second label, and a mix yields empty. An empty list gets the second label because All is
    /// true with no items. It is never re-raised, since it ignores selection.
    /// </summary>
    public string BackupLabel =>
        Items.Any(i => i.Item.Kind is LeftoverKind.RegistryKey or LeftoverKind.RegistryValue) ? "Sao lưu Registry trước khi dọn"
        : Items.All(i => i.Item.Kind is LeftoverKind.Directory or LeftoverKind.File or LeftoverKind.Shortcut) ? "Chuyển vào kho khôi phục"
        : string.Empty;

    public int TotalCount => Items.Count;
    public int SelectedCount => Items.Count(i => i.IsSelected);
    public int HighConfidenceCount => Items.Count(i => i.Confidence == LeftoverConfidence.High);
    public int MediumConfidenceCount => Items.Count(i => i.Confidence == LeftoverConfidence.Medium);
    public bool HasSelected => SelectedCount > 0;

    // When nothing is selected the dialog shows "Dọn mục đã chọn" as the
    // primary action without a count.
    public string DeleteLabel => HasSelected
        ? $"Dọn {SelectedCount} mục đã chọn"
        : "Dọn mục đã chọn";

    public string SelectedSummary
    {
        get
        {
            long totalBytes = Items.Where(i => i.IsSelected).Sum(i => i.Item.SizeBytes);
            // Integer division floors to whole kilobytes, so 1,500 selected bytes pass 1 and 500
            // pass 0.
            string sizePart = totalBytes > 0 ? $" ({Synolin.Uninstaller.Domain.Models.InstalledProgram.FormatSizeKb(totalBytes / 1024)})" : string.Empty;
            return $"Đã chọn {SelectedCount}/{TotalCount} mục{sizePart}";
        }
    }

    public IReadOnlyList<LeftoverItem> GetSelectedItems() => Items
        .Where(i => i.IsSelected)
        .Select(i => i.Item)
        .ToList();

    [RelayCommand]
    public void SelectSafeOnly()
    {
        foreach (var item in Items)
            item.IsSelected = item.Confidence == LeftoverConfidence.High;
        // Refreshes the derived properties once after the loop, whether or not any item raised its
        // own change.
        NotifySelectionChanged();
    }

    [RelayCommand]
    public void SelectAll()
    {
        foreach (var item in Items)
            item.IsSelected = true;
        NotifySelectionChanged();
    }

    [RelayCommand]
    public void SelectNone()
    {
        foreach (var item in Items)
            item.IsSelected = false;
        NotifySelectionChanged();
    }

    /// <summary>
    /// TotalCount and BackupLabel are left out because selection cannot change them.
    /// </summary>
    private void NotifySelectionChanged()
    {
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(HasSelected));
        OnPropertyChanged(nameof(SelectedSummary));
        OnPropertyChanged(nameof(DeleteLabel));
    }
}

/*
 * Runs the installed-programs tab: list, compact and tile layouts, a column picker, saved column
 * order, widths and visibility, and Ctrl or Shift selections mirrored into item marks. The chosen
 * columns are kept apart from what is shown, so compact mode can hide columns without losing the
 * choice. A dirty flag limits saving to real changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Synolin.Uninstaller.Infrastructure;

namespace Synolin.Uninstaller.Views.Tabs;

public partial class InstalledAppsTabView : UserControl
{
    private readonly HashSet<DataGridColumn> _visible = [];
    private bool _dirty;

    public InstalledAppsTabView()
    {
        InitializeComponent();
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.F || Keyboard.Modifiers != ModifierKeys.Control) return;
            SearchInput.Focus();
            SearchInput.SelectAll();
            e.Handled = true;
        };
        foreach (var column in AppList.Columns.Where(c => c.Visibility == Visibility.Visible)) _visible.Add(column);
        try
        {
            var settings = TablePreferences.Load();
            // Saved settings are used only if they cover every column, have no missing entry, use
            // orders that form a permutation of 0 to count minus one, and keep the first two
            // columns at places 0 and 1. For example, orders 0, 1, 3, 2, 4 pass, while 1, 0, 2, 3,
            // 4 are rejected.
            if (settings.Length == AppList.Columns.Count && settings.All(s => s is not null) &&
                settings.Select(s => s.Order).OrderBy(i => i).SequenceEqual(Enumerable.Range(0, settings.Length)) &&
                settings[0].Order == 0 && settings[1].Order == 1)
            {
                // Columns are placed in ascending target order, so each DisplayIndex assignment
                // does not displace the columns already placed.
                foreach (var index in Enumerable.Range(0, settings.Length).OrderBy(i => settings[i].Order))
                {
                    var setting = settings[index];
                    var column = AppList.Columns[index];
                    column.DisplayIndex = setting.Order;
                    // Out-of-range widths, including the 0 saved for non-absolute widths, keep the
                    // markup width.
                    if (setting.Width is >= 32 and <= 2400) column.Width = setting.Width;
                    if (index >= 2) SetColumn(column, setting.Visible);
                }
            }
        }
        catch (Exception error) { System.Diagnostics.Trace.WriteLine(error.Message); }
        // Restoring goes through SetColumn, which flags a change, so the flag is reset after
        // loading.
        _dirty = false;
        AppList.ColumnReordered += (_, _) => _dirty = true;
        // Handled events are included, so completed header resize drags still mark the layout as
        // changed.
        AppList.AddHandler(System.Windows.Controls.Primitives.Thumb.DragCompletedEvent, new System.Windows.Controls.Primitives.DragCompletedEventHandler((_, _) => _dirty = true), true);
        Unloaded += (_, _) => SaveSettings();
        Dispatcher.ShutdownStarted += (_, _) => SaveSettings();
        ApplyLayout();
    }

    private void SaveSettings()
    {
        if (!_dirty) return;
        // Visibility comes from the chosen set, not from the columns, so saving in compact mode
        // keeps the list choice. After a failure the flag stays set, so a later save tries again.
        try { TablePreferences.Save(AppList.Columns.Select(c => new TableColumnSetting(c.DisplayIndex, c.Width.IsAbsolute ? c.Width.Value : 0, _visible.Contains(c))).ToArray()); _dirty = false; }
        catch (Exception error) { System.Windows.MessageBox.Show(error.Message, "Không lưu được bố cục"); }
    }

    private void SetColumn(DataGridColumn column, bool visible)
    {
        if (visible) _visible.Add(column); else _visible.Remove(column);
        _dirty = true;
        ApplyLayout();
    }

    private void ChooseColumns(object sender, RoutedEventArgs e)
    {
        LayoutChoice.SelectedIndex = 0;
        var menu = new ContextMenu { PlacementTarget = (Button)sender, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        foreach (var column in AppList.Columns.Skip(2).OrderBy(c => c.DisplayIndex))
        {
            var option = new MenuItem { Header = column.Header, IsCheckable = true, IsChecked = _visible.Contains(column), StaysOpenOnClick = true };
            option.Click += (_, _) => SetColumn(column, option.IsChecked);
            menu.Items.Add(option);
        }
        menu.Closed += (_, _) => SaveSettings();
        menu.IsOpen = true;
    }

    private void LayoutChanged(object sender, SelectionChangedEventArgs e) => ApplyLayout();

    private void ApplyLayout()
    {
        if (AppList is null || Tiles is null) return;
        var mode = LayoutChoice.SelectedIndex;
        AppList.Visibility = mode == 2 ? Visibility.Collapsed : Visibility.Visible;
        Tiles.Visibility = mode == 2 ? Visibility.Visible : Visibility.Collapsed;
        // Compact mode (index 1) shows the columns at markup positions 0, 1 and 4, whatever their
        // display order. Other modes follow the chosen set.
        foreach (var column in AppList.Columns)
            column.Visibility = (mode == 1 ? AppList.Columns.IndexOf(column) is <= 1 or 4 : _visible.Contains(column))
                ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SynchronizeMarks(object sender, SelectionChangedEventArgs args)
    {
        // Only selection changes raised by this control itself, with Ctrl or Shift held, are
        // mirrored into the marks.
        if (!ReferenceEquals(args.OriginalSource, sender) || (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) == 0) return;
        if (sender is not System.Windows.Controls.Primitives.MultiSelector && sender is not System.Windows.Controls.ListBox) return;
        var selected = sender is System.Windows.Controls.Primitives.MultiSelector multi ? multi.SelectedItems : ((System.Windows.Controls.ListBox)sender).SelectedItems;
        foreach (var item in args.RemovedItems.OfType<ViewModels.InstalledProgramItemViewModel>()) item.IsMarked = false;
        foreach (var item in selected.OfType<ViewModels.InstalledProgramItemViewModel>()) item.IsMarked = item.CanUninstall;
    }
}

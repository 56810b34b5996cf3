/*
 * Lets a DataGrid hide columns when it gets too narrow. Turning TrackSize on subscribes to the
 * grid's size changes. On each width change, every column with a positive MinimumTableWidth is
 * shown only while the grid is at least that wide.
 */
using System.Windows;
using System.Windows.Controls;

namespace Synolin.Uninstaller.Views;

public static class ResponsiveColumns
{
    /// <summary>
    /// The default of 0 leaves a column's visibility untouched by resizing.
    /// </summary>
    public static readonly DependencyProperty MinimumTableWidthProperty =
        DependencyProperty.RegisterAttached("MinimumTableWidth", typeof(double), typeof(ResponsiveColumns), new PropertyMetadata(0d));

    public static readonly DependencyProperty TrackSizeProperty =
        DependencyProperty.RegisterAttached("TrackSize", typeof(bool), typeof(ResponsiveColumns), new PropertyMetadata(false, OnTrackSizeChanged));

    public static double GetMinimumTableWidth(DependencyObject column) => (double)column.GetValue(MinimumTableWidthProperty);
    public static void SetMinimumTableWidth(DependencyObject column, double value) => column.SetValue(MinimumTableWidthProperty, value);
    public static bool GetTrackSize(DependencyObject table) => (bool)table.GetValue(TrackSizeProperty);
    public static void SetTrackSize(DependencyObject table, bool value) => table.SetValue(TrackSizeProperty, value);

    private static void OnTrackSizeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        // Only DataGrid hosts are handled; on other elements the property has no effect.
        if (sender is not DataGrid table) return;
        if ((bool)args.NewValue) table.SizeChanged += UpdateVisibility;
        else table.SizeChanged -= UpdateVisibility;
    }

    private static void UpdateVisibility(object sender, SizeChangedEventArgs args)
    {
        if (sender is not DataGrid table || !args.WidthChanged) return;
        foreach (var column in table.Columns)
        {
            var required = GetMinimumTableWidth(column);
            // For a minimum of 900, a grid 850 wide collapses the column and a grid 900 wide shows
            // it again.
            if (required > 0) column.Visibility = args.NewSize.Width >= required ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}

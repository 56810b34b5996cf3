/*
 * Code-behind for a storage tab that switches two tables between side-by-side and stacked layouts
 * as the width changes. It also opens a modal disk analysis window for the drive selected in the
 * view model.
 */
using System.Windows;
using System.Windows.Controls;
using Synolin.Uninstaller.Domain.Models;
using Synolin.Uninstaller.ViewModels;
using Synolin.Uninstaller.Views.Dialogs;
namespace Synolin.Uninstaller.Views.Tabs;
public partial class StorageOverviewTabView : UserControl {
    private void ArrangeTables(object sender, SizeChangedEventArgs args) {
        // Height-only changes can't cross the width breakpoint, so they are ignored.
        if (!args.WidthChanged) return;
        // Below 940 the tables stack. At 900, the first table spans all 3 columns and TopApps
        // moves to row 1, column 0, spanning 3, with a 14 top margin. At 1000 both stay in row 0,
        // in columns 0 and 2.
        var stacked = args.NewSize.Width < 940;
        Grid.SetColumnSpan(Tables.Children[0], stacked ? 3 : 1);
        Grid.SetRow(TopApps, stacked ? 1 : 0);
        Grid.SetColumn(TopApps, stacked ? 0 : 2);
        Grid.SetColumnSpan(TopApps, stacked ? 3 : 1);
        TopApps.Margin = new Thickness(0, stacked ? 14 : 0, 0, 0);
    }
    private void Analyze(object sender, RoutedEventArgs args) {
        // Returns when the view model has no selected DriveStorage, including when SelectedDrive
        // is null.
        if (DataContext is not StorageOverviewViewModel { SelectedDrive: DriveStorage drive })
            return;
        new DiskAnalysisWindow(drive) {
            // With the hosting window as Owner, the modal window stays tied to it.
            Owner = Window.GetWindow(this)
        }.ShowDialog();
    }
    public StorageOverviewTabView() => InitializeComponent();
}

/*
 * Code-behind for a tab whose export handler asks for a JSON file path and passes it to the bound
 * view model to write a scan report. Any save failure is shown in a message box.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Synolin.Uninstaller.Domain.Models;
using Synolin.Uninstaller.ViewModels;
namespace Synolin.Uninstaller.Views.Tabs;
public partial class SpecializedCleanersTabView : UserControl
{
    public SpecializedCleanersTabView()
    {
        InitializeComponent();
    }

    private async void ExportReport(object sender, RoutedEventArgs args)
    {
        // Does nothing unless the DataContext is the cleaners view model and it reports
        // CanScanVolumes, so export is available exactly when scanning is.
        if (DataContext is not SpecializedCleanersViewModel viewModel ||
            !viewModel.CanScanVolumes)
        {
            return;
        }

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = $"Synolin-Scan-{DateTime.Now:yyyyMMdd-HHmmss}.json",
            Filter = "JSON (*.json)|*.json",
        };

        // ShowDialog returns a nullable bool, and only an explicit true continues; closing the
        // dialog or cancelling gives false.
        if (dialog.ShowDialog(Window.GetWindow(this)) != true)
        {
            return;
        }

        try
        {
            await viewModel.SaveReportAsync(dialog.FileName);
        }
        catch (Exception error)
        {
            MessageBox.Show(error.Message, "Không thể lưu báo cáo");
        }
    }
}

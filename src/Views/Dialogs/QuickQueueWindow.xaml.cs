/*
 * Shows a batch-removal queue model in a window that will not close while the queue or its review
 * command is running. It keeps the selected grid row scrolled into view and writes a report to a
 * JSON file chosen through a save dialog, with a timestamp in the default file name.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Synolin.Uninstaller.ViewModels;

namespace Synolin.Uninstaller.Views.Dialogs;

public partial class QuickQueueWindow
{
    public QuickQueueWindow(QuickQueueViewModel queue)
    {
        InitializeComponent();
        DataContext = queue;
        // Setting Cancel on each Closing attempt keeps the window open until both queue.Running
        // and ReviewCommand.IsRunning are false.
        Closing += (_, args) => args.Cancel = queue.Running || queue.ReviewCommand.IsRunning;
    }

    private void FollowSelection(object sender, SelectionChangedEventArgs args)
    {
        if (sender is DataGrid grid && grid.SelectedItem is { } current)
        {
            grid.ScrollIntoView(current);
        }
    }

    private async void Export(object sender, RoutedEventArgs args)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = $"Synolin-{DateTime.Now:yyyyMMdd-HHmmss}.json",
            Filter = "JSON (*.json)|*.json"
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        // Any exception from saving the report is shown in a message box instead of leaving the
        // async void handler.
        try { await ((QuickQueueViewModel)DataContext).SaveReportAsync(dialog.FileName); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Không thể xuất báo cáo"); }
    }
}

/*
 * Window that starts a drive scan through its view model on load, lists the found files and
 * archives the selected ones after confirmation. Closing while Busy cancels the scan and refuses
 * the close, so the user must close again once the work has stopped.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Synolin.Uninstaller.Domain.Models;
using Synolin.Uninstaller.ViewModels;

namespace Synolin.Uninstaller.Views.Dialogs;

public partial class DiskAnalysisWindow : Window
{
    readonly DiskAnalysisViewModel _model;
    public DiskAnalysisWindow(DriveStorage drive)
    {
        InitializeComponent();
        Title = "Phân tích ổ đĩa " + drive.Name;
        DataContext = _model = new DiskAnalysisViewModel(drive);
        Loaded += async (_, _) => await _model.ScanCommand.ExecuteAsync(null);
        Closing += (_, e) =>
        {
            if (!_model.Busy) return;
            _model.ScanCommand.Cancel();
            e.Cancel = true;
        };
    }
    void SelectAll(object sender, RoutedEventArgs args) => Files.SelectAll();
    void UpdateSelection(object sender, SelectionChangedEventArgs args)
    {
        // Recomputed from the whole selection on each change. For example, three files of 1, 2 and
        // 4 bytes show a count of 3 and a formatted total of 7 bytes.
        var items = Files.SelectedItems.Cast<TempCandidate>().ToArray();
        ArchiveButton.IsEnabled = items.Length > 0;
        Selection.Text = $"{items.Length} tệp · {DiskSection.Format(items.Sum(f => f.Bytes))}";
    }
    async void Archive(object sender, RoutedEventArgs args)
    {
        var items = Files.SelectedItems.Cast<TempCandidate>().ToArray();
        // Skips when nothing is selected or the view model is Busy, so an archive can't start over
        // a running operation.
        if (items.Length == 0 || _model.Busy) return;
        // The default answer is No, so pressing Enter alone won't archive. The prompt notes that
        // space is only freed once the copies are deleted.
        if (MessageBox.Show(this, $"Chuyển {items.Length} tệp vào kho khôi phục? Dung lượng chỉ được giải phóng sau khi xoá bản sao.", Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No)
            != MessageBoxResult.Yes) return;
        await _model.ArchiveAsync(items);
    }
}

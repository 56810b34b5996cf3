/*
 * Window that records what an installer changes. The user picks an installer, the view model
 * starts a recording, the installer is launched through the shell, and Finish ends the recording.
 * With a product id, the capture panel is hidden. Button states follow Busy and Recording on every
 * property change. Closing is refused while Busy, and while Recording unless the user agrees to
 * drop the unsaved session.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using Synolin.Uninstaller.ViewModels;
namespace Synolin.Uninstaller.Views.Dialogs;
public partial class InstallTraceWindow : Window {
    readonly InstallTraceViewModel _model;
    public InstallTraceWindow(string? productId = null) {
        InitializeComponent();
        DataContext = _model = new InstallTraceViewModel(productId);
        if (productId is not null) CapturePanel.Visibility = Visibility.Collapsed;
        Loaded += async (_, _) => await _model.ReadAsync();
        _model.PropertyChanged += (_, _) => {
            StartButton.IsEnabled = Browse.IsEnabled = !_model.Busy && !_model.Recording;
            Finish.IsEnabled = _model.Recording && !_model.Busy;
        };
        Closing += (_, args) => args.Cancel = _model.Busy || (_model.Recording && MessageBox.Show(this, "Bỏ phiên theo dõi chưa lưu?", Title, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes);
    }
    private void ChooseFolder(object sender, RoutedEventArgs args) {
        var dialog = new Microsoft.Win32.OpenFolderDialog();
        if (dialog.ShowDialog(this) == true) _model.Folder = dialog.FolderName;
    }
    private async void Start(object sender, RoutedEventArgs args) {
        var open = new Microsoft.Win32.OpenFileDialog {
            Filter = "Bộ cài Windows|*.exe;*.msi",
            CheckFileExists = true,
        };
        if (open.ShowDialog(this) != true) return;
        var path = open.FileName;
        // The filter alone doesn't stop a typed name with another extension, so the extension is
        // checked again without regard to case; for example, SETUP.EXE passes.
        if (Path.GetExtension(path).ToLowerInvariant() is not (".exe" or ".msi")) return;
        if (MessageBox.Show(this, $"Chạy bộ cài với quyền quản trị?\n{path}", Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        await _model.BeginAsync(Path.GetFileName(path));
        // If BeginAsync didn't start a recording, the installer is never launched.
        if (!_model.Recording) return;
        try {
            // The Process handle is disposed right away, so the window doesn't wait for the
            // installer to exit; the user presses Finish instead.
            using var _ = Process.Start(new ProcessStartInfo(path) {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(path)!,
            });
        } catch (Exception error) { _model.Error = error.Message; }
    }
    private async void Stop(object sender, RoutedEventArgs args) => await _model.FinishAsync();
}

/*
 * Hosts the main view model, which is built with a dialog service tied to this window. Once the
 * window has loaded, it starts the view model's asynchronous initialization. It opens the trace
 * and recovery dialogs modally and keeps the activity log scrolled to its newest entry.
 */
using System.Windows;
using Synolin.Uninstaller.ViewModels;
using Synolin.Uninstaller.Views.Dialogs;

namespace Synolin.Uninstaller.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        // DataContext is set before InitializeComponent so that bindings in the markup resolve
        // against the view model from the start.
        var viewModel = new MainViewModel(new WpfDialogService(this));
        DataContext = viewModel;
        InitializeComponent();
        Loaded += MainWindow_Loaded;
        AttachLogListener();
    }

    private void OpenInstallLogs(object sender, RoutedEventArgs e)
    {
        var dialog = new InstallTraceWindow(null) { Owner = this };
        dialog.ShowDialog();
    }

    private void OpenRecovery(object sender, RoutedEventArgs e)
    {
        var dialog = new RecoveryWindow { Owner = this };
        dialog.ShowDialog();
    }

    private void AttachLogListener()
    {
        if (DataContext is MainViewModel viewModel)
        {
            // Removing the handler before adding it keeps it from being attached twice if this
            // runs again.
            viewModel.LogEntries.CollectionChanged -= LogEntries_CollectionChanged;
            viewModel.LogEntries.CollectionChanged += LogEntries_CollectionChanged;
        }
    }

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel viewModel)
        {
            await viewModel.InitializeAsync();
        }
    }

    private void LogEntries_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add && LogListBox.Items.Count > 0)
        {
            LogListBox.ScrollIntoView(LogListBox.Items[^1]);
        }
    }
}

/*
 * Modal dialog bound to a leftover scan view model. Delete closes it with DialogResult true and
 * Cancel with false, and the caller acts on that result.
 */
using System.Windows;
using Synolin.Uninstaller.ViewModels;

namespace Synolin.Uninstaller.Views.Dialogs;

public partial class LeftoverScanDialog : Window
{
    public LeftoverScanDialog(LeftoverScanDialogViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}

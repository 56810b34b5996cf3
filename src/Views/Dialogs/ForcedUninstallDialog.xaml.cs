/*
 * Modal dialog whose view model validates the form. The built input is exposed through ResultInput
 * only after a successful submit.
 */
using System.Windows;
using Synolin.Uninstaller.ViewModels;

namespace Synolin.Uninstaller.Views.Dialogs;

public partial class ForcedUninstallDialog : Window
{
    private readonly ForcedUninstallDialogViewModel _viewModel;

    public ForcedUninstallInput? ResultInput { get; private set; }

    public ForcedUninstallDialog(ForcedUninstallDialogViewModel viewModel)
    {
        _viewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();
    }

    private void Submit_Click(object sender, RoutedEventArgs e)
    {
        // A null result means the input didn't validate, so the dialog stays open for correction.
        var input = _viewModel.TryBuildInput();
        if (input is null)
        {
            return;
        }

        ResultInput = input;
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // On cancel, ResultInput keeps its null value.
        DialogResult = false;
        Close();
    }
}

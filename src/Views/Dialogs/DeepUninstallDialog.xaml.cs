/*
 * Modal dialog that lists the programs to remove and collects a scan scope and a restore point
 * choice. It returns both through Options after Confirm sets DialogResult.
 */
using System.Collections.Generic;
using System.Windows;
using Synolin.Uninstaller.Domain.DeepScan;
using Synolin.Uninstaller.ViewModels;

namespace Synolin.Uninstaller.Views.Dialogs;

public partial class DeepUninstallDialog : Window
{
    public DeepUninstallDialog(IReadOnlyList<string> applicationNames)
    {
        InitializeComponent();
        Targets.ItemsSource = applicationNames;

        // With more than one target, the button label shows the count.
        if (applicationNames.Count > 1)
        {
            RunButton.Content = $"Chạy {applicationNames.Count} trình gỡ";
        }
    }

    /// <summary>
    /// Built fresh on each read: Basic wins over Deep, and if neither is checked the scope falls
    /// back to Extended.
    /// </summary>
    public DeepUninstallOptions Options => new(
        Basic.IsChecked == true ? ScanScope.Basic :
        Deep.IsChecked == true ? ScanScope.Deep : ScanScope.Extended,
        RestorePoint.IsChecked == true);

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }
}

/*
 * Implements the uninstaller's dialog service with WPF. Every message box and dialog is parented
 * to the owner window passed at construction, except the leftover-scan dialog. That dialog is
 * parented to an open queue window when one exists. Each picker and option dialog returns its
 * result only when ShowDialog returns true, and null otherwise.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Synolin.Uninstaller.Domain.DeepScan;
using Synolin.Uninstaller.Domain.Models;
using Synolin.Uninstaller.ViewModels;
using Microsoft.Win32;

namespace Synolin.Uninstaller.Views.Dialogs;

public class WpfDialogService(Window owner) : IUninstallerDialogService
{
    public void ShowQuickQueue(QuickQueueViewModel queue)
    {
        var window = new QuickQueueWindow(queue) { Owner = owner };
        window.ShowDialog();
    }

    /// <summary>
    /// Returns true only for Yes. isDanger changes only the icon: Warning instead of Question.
    /// </summary>
    public bool Confirm(string title, string message, bool isDanger = false)
        => MessageBox.Show(
            owner,
            message,
            title,
            MessageBoxButton.YesNo,
            isDanger ? MessageBoxImage.Warning : MessageBoxImage.Question) == MessageBoxResult.Yes;

    public void ShowInfo(string title, string message)
        => MessageBox.Show(
            owner,
            message,
            title,
            MessageBoxButton.OK,
            MessageBoxImage.Information);

    public Task<IReadOnlyList<LeftoverItem>?> ShowLeftoverScanDialogAsync(
        string appName,
        IReadOnlyList<LeftoverItem> items)
    {
        var model = new LeftoverScanDialogViewModel(appName, items);
        var window = new LeftoverScanDialog(model)
        {
            Owner = Application.Current.Windows.OfType<QuickQueueWindow>().FirstOrDefault()
                ?? owner
        };
        // ShowDialog blocks until the dialog closes, so the returned Task is already complete. It
        // holds null when the dialog was cancelled.
        return Task.FromResult<IReadOnlyList<LeftoverItem>?>(window.ShowDialog() == true ? model.GetSelectedItems() : null);
    }
    public ForcedUninstallInput? ShowForcedUninstallDialog(
        InstalledProgram? program = null)
    {
        var model = new ForcedUninstallDialogViewModel(this);
        if (program is not null)
        {
            // Prefill runs only when a program is given. Null opens an empty form.
            model.Prefill(program);
        }
        var window = new ForcedUninstallDialog(model) { Owner = owner };
        return window.ShowDialog() == true ? window.ResultInput : null;
    }

    public DeepUninstallOptions? ShowDeepUninstallOptions(
        IReadOnlyList<string> applicationNames)
    {
        var window = new DeepUninstallDialog(applicationNames) { Owner = owner };
        return window.ShowDialog() == true ? window.Options : null;
    }

    public string? PickFolder(string title)
    {
        var dialog = new OpenFolderDialog
        {
            Title = title,
            Multiselect = false
        };
        // A cancelled or closed folder dialog gives null rather than an empty path.
        return dialog.ShowDialog(owner) == true ? dialog.FolderName : null;
    }

    public string? PickExecutableFile(string title)
    {
        var dialog = new OpenFileDialog
        {
            Title = title,
            Filter = "Tệp thực thi (*.exe)|*.exe",
            Multiselect = false
        };
        return dialog.ShowDialog(owner) == true ? dialog.FileName : null;
    }
}

/*
 * Contract through which view models show dialogs: the quick queue window, confirmations with an
 * optional danger style, information boxes, leftover-scan and uninstall-option dialogs, and folder
 * or executable pickers with nullable results.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Synolin.Uninstaller.Domain.DeepScan;
using Synolin.Uninstaller.Domain.Models;

namespace Synolin.Uninstaller.ViewModels;

public interface IUninstallerDialogService
{
    void ShowQuickQueue(QuickQueueViewModel queue);
    bool Confirm(string title, string message, bool isDanger = false);
    void ShowInfo(string title, string message);
    Task<IReadOnlyList<LeftoverItem>?> ShowLeftoverScanDialogAsync(string appName, IReadOnlyList<LeftoverItem> items);
    ForcedUninstallInput? ShowForcedUninstallDialog(InstalledProgram? program = null);
    DeepUninstallOptions? ShowDeepUninstallOptions(IReadOnlyList<string> applicationNames);
    string? PickFolder(string title);
    string? PickExecutableFile(string title);
}

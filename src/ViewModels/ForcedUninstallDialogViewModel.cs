/*
 * Backs the forced-uninstall dialog. It takes a folder or executable from the pickers or from
 * typing, and fills in the app name and publisher. Each change of TargetPath clears the error and
 * re-inspects the path, looking in the target folder for a bundled uninstaller. TryBuildInput then
 * checks the fields and returns a ForcedUninstallInput, or sets ValidationError and returns null.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Synolin.Uninstaller.Domain.Models;

namespace Synolin.Uninstaller.ViewModels;

public partial class ForcedUninstallDialogViewModel : ObservableObject
{
    private readonly IUninstallerDialogService _dialogService;

    /// <summary>
    /// Changing this raises CanSubmit and, through OnTargetPathChanged, re-runs InspectTargetPath.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSubmit))]
    public partial string TargetPath { get; set; } = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSubmit))]
    public partial string AppName { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string Publisher { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool RunEmbeddedUninstaller { get; set; }

    /// <summary>
    /// Set only by InspectTargetPath and FindEmbeddedUninstaller. Null means no bundled uninstaller
    /// was found for the current target.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasEmbeddedUninstaller))]
    public partial string? EmbeddedUninstallerPath { get; set; }

    /// <summary>
    /// Cast straight to ScanScope in TryBuildInput, so the order of the dialog's choices must match
    /// the enum values.
    /// </summary>
    [ObservableProperty]
    public partial int ScopeIndex { get; set; } = 1;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasValidationError))]
    public partial string ValidationError { get; set; } = string.Empty;

    public ForcedUninstallDialogViewModel(IUninstallerDialogService dialogService)
    {
        _dialogService = dialogService;
    }

    public void Prefill(InstalledProgram program)
    {
        AppName = program.DisplayName;
        // A publisher of "—" is treated as no publisher and becomes empty.
        Publisher = program.Publisher == "—" ? string.Empty : program.Publisher;
        // AppName and Publisher are set before this line, so the inspection this triggers keeps
        // them and only fills fields that are still blank.
        TargetPath = program.InstallLocation;
        RunEmbeddedUninstaller = false;
    }

    public bool HasEmbeddedUninstaller => !string.IsNullOrWhiteSpace(EmbeddedUninstallerPath);

    public bool HasValidationError => !string.IsNullOrWhiteSpace(ValidationError);

    partial void OnTargetPathChanged(string value)
    {
        ValidationError = string.Empty;
        InspectTargetPath(value);
    }

    partial void OnAppNameChanged(string value)
    {
        ValidationError = string.Empty;
    }

    /// <summary>
    /// Either a name or a path is enough. Whether the path exists is checked later, in
    /// TryBuildInput.
    /// </summary>
    public bool CanSubmit => !string.IsNullOrWhiteSpace(AppName) || !string.IsNullOrWhiteSpace(TargetPath);

    [RelayCommand]
    public void BrowseFolder()
    {
        string? path = _dialogService.PickFolder("Chọn thư mục cài đặt ứng dụng");
        if (!string.IsNullOrWhiteSpace(path))
        {
            TargetPath = path;
        }
    }

    [RelayCommand]
    public void BrowseExecutable()
    {
        string? path = _dialogService.PickExecutableFile("Chọn tệp thực thi (.exe) của ứng dụng");
        if (!string.IsNullOrWhiteSpace(path))
        {
            TargetPath = path;
        }
    }

    public ForcedUninstallInput? TryBuildInput()
    {
        string appName = AppName.Trim();
        // Quotes are trimmed so a pasted path like "C:\Apps\Foo" still resolves.
        string target = TargetPath.Trim().Trim('"');

        if (string.IsNullOrWhiteSpace(appName) && string.IsNullOrWhiteSpace(target))
        {
            ValidationError = "Vui lòng chọn thư mục/tệp hoặc nhập tên ứng dụng cần gỡ.";
            return null;
        }

        if (!string.IsNullOrWhiteSpace(target) && !Directory.Exists(target) && !File.Exists(target))
        {
            ValidationError = "Đường dẫn đã chọn không tồn tại trên ổ đĩa.";
            return null;
        }

        // A file target uses its folder. For example, C:\Apps\Foo\foo.exe gives C:\Apps\Foo.
        string installFolder = File.Exists(target) ? Path.GetDirectoryName(target) ?? string.Empty : target;

        if (string.IsNullOrWhiteSpace(appName) && !string.IsNullOrWhiteSpace(installFolder))
        {
            // The trailing separator is trimmed first so C:\Apps\Foo\ yields Foo instead of an
            // empty name.
            appName = Path.GetFileName(installFolder.TrimEnd(Path.DirectorySeparatorChar));
        }

        return new ForcedUninstallInput(
            AppName: appName,
            Publisher: Publisher.Trim(),
            TargetPath: installFolder,
            RunEmbeddedUninstaller: HasEmbeddedUninstaller && RunEmbeddedUninstaller,
            EmbeddedUninstallerPath: EmbeddedUninstallerPath,
            Scope: (Domain.DeepScan.ScanScope)ScopeIndex);
    }

    private void InspectTargetPath(string rawPath)
    {
        // Cleared first so an uninstaller found for an earlier target does not carry over to this
        // one.
        EmbeddedUninstallerPath = null;
        if (string.IsNullOrWhiteSpace(rawPath))
        {
            return;
        }

        string path = rawPath.Trim().Trim('"');

        if (File.Exists(path))
        {
            try
            {
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
                // Only blank fields are filled, so values the user typed are kept. The product
                // name is used if present, else the file name without its extension.
                if (string.IsNullOrWhiteSpace(AppName))
                {
                    AppName = !string.IsNullOrWhiteSpace(info.ProductName)
                        ? info.ProductName.Trim()
                        : Path.GetFileNameWithoutExtension(path);
                }

                if (string.IsNullOrWhiteSpace(Publisher) && !string.IsNullOrWhiteSpace(info.CompanyName))
                {
                    Publisher = info.CompanyName.Trim();
                }
            }
            catch
            {
                // ignore
            }

            // An executable is searched beside it, in the folder that contains it.
            string? folder = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(folder))
            {
                FindEmbeddedUninstaller(folder);
            }
        }
        else if (Directory.Exists(path))
        {
            if (string.IsNullOrWhiteSpace(AppName))
            {
                AppName = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar));
            }

            FindEmbeddedUninstaller(path);
        }
    }

    private void FindEmbeddedUninstaller(string folder)
    {
        try
        {
            // Only the top level is searched, and the first .exe whose name starts with "unins"
            // (in any case) is taken. If none matches, this yields null.
            string? exe = Directory.EnumerateFiles(folder, "*.exe", SearchOption.TopDirectoryOnly)
                .FirstOrDefault(f =>
                {
                    string name = Path.GetFileName(f);
                    return name.StartsWith("unins", StringComparison.OrdinalIgnoreCase) ||
                           name.Equals("uninstall.exe", StringComparison.OrdinalIgnoreCase);
                });
            // If enumeration throws, this is skipped and the path stays null from
            // InspectTargetPath.
            EmbeddedUninstallerPath = exe;
        }
        catch
        {
            // ignore
        }
    }
}

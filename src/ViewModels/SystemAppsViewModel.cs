/*
 * Builds the system-apps list by loading classic installed programs and Store packages at the same
 * time and keeping only entries flagged as system components. It merges both sources into one
 * name-sorted inventory cached in _inventory. Filter derives the visible Items from that cache and
 * the search text, so typing never reloads anything. RefreshAsync must run first, and
 * EnsureLoadedAsync runs it once. The copy and open-folder commands act on one row and report
 * failures through ErrorMessage instead of throwing.
 */
using System.Diagnostics;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Synolin.Uninstaller.Domain.Models;
using Synolin.Uninstaller.Infrastructure;

namespace Synolin.Uninstaller.ViewModels;

public partial class SystemAppsViewModel(InstalledProgramsRepository programs, AppxPackageRepository packages)
    : ObservableObject
{
    private readonly InstalledProgramsRepository _programs = programs;
    private readonly AppxPackageRepository _packages = packages;
    /// <summary>
    /// Full unfiltered list from the last successful load; Filter reads it but never changes it.
    /// </summary>
    private IReadOnlyList<InstalledProgramItemViewModel> _inventory = [];
    private bool _loaded;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEmpty))]
    private IEnumerable<InstalledProgramItemViewModel> _items = [];

    [ObservableProperty]
    private InstalledProgramItemViewModel? _selectedItem;

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEmpty))]
    private bool _isLoading;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEmpty))]
    private string _errorMessage = string.Empty;

    /// <summary>
    /// True only when loading has finished, no error is set and the filter matched nothing, so an
    /// empty-state view never shows during a load or over an error; the NotifyPropertyChangedFor
    /// attributes keep bindings current.
    /// </summary>
    public bool IsEmpty => !IsLoading && ErrorMessage.Length == 0 && !Items.Any();

    /// <summary>
    /// _loaded is set only after a load succeeds, so a failed first load is tried again on the next
    /// call.
    /// </summary>
    public Task EnsureLoadedAsync() => _loaded ? Task.CompletedTask : RefreshAsync();

    [RelayCommand]
    public async Task RefreshAsync()
    {
        // A call made while a load is running returns at once without waiting for it.
        if (IsLoading)
        {
            return;
        }

        IsLoading = true;
        ErrorMessage = string.Empty;

        try
        {
            // LoadAll is synchronous, so it runs on the thread pool to overlap the PowerShell
            // package query.
            var classicTask = Task.Run(() => _programs.LoadAll(includeSystem: true));
            var packagesTask = _packages.LoadPackagesAsync(includeSystem: true);
            await Task.WhenAll(classicTask, packagesTask);

            // Each system Store package becomes an InstalledProgram keyed by its full package
            // name; when PackageArchitecture returns text such as "x64", the name becomes "Name
            // (x64)", otherwise it is left unchanged.
            var packages = (await packagesTask)
                .Where(package => package.IsSystemComponent)
                .Select(package => new InstalledProgram
                {
                    Id = package.PackageFullName,
                    DisplayName = package.DisplayName + (ProgramPresentation.PackageArchitecture(package.PackageFullName) is { Length: > 0 } arch ? $" ({arch})" : string.Empty),
                    Publisher = package.Publisher,
                    DisplayVersion = package.Version,
                    DisplayIconRaw = package.LogoPath,
                    InstallLocation = package.InstallLocation,
                    IsSystemComponent = true
                });
            var classic = (await classicTask).Where(program => program.IsSystemComponent);
            _inventory = classic.Concat(packages)
                .OrderBy(program => program.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .Select(program => new InstalledProgramItemViewModel(program))
                .ToArray();

            _loaded = true;
            Filter();
        }
        catch (Exception ex)
        {
            // On failure, _inventory, Items and the selection keep their previous contents.
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    partial void OnSearchTextChanged(string value) => Filter();

    private void Filter()
    {
        // An empty query matches every item, because Contains with an empty string is true.
        var query = SearchText.Trim();
        var filtered = _inventory
            .Where(item => item.DisplayName.Contains(query, StringComparison.CurrentCultureIgnoreCase) ||
                           item.Publisher.Contains(query, StringComparison.CurrentCultureIgnoreCase))
            .ToArray();
        // The selection is kept by Id across filtering; if that row is filtered out, the first row
        // is selected, or null when nothing matches.
        var selectedId = SelectedItem?.Program.Id;
        Items = filtered;
        SelectedItem = filtered.FirstOrDefault(item => item.Program.Id == selectedId) ?? filtered.FirstOrDefault();
    }

    [RelayCommand]
    private void CopyName(InstalledProgramItemViewModel? item)
    {
        if (item is null)
        {
            return;
        }

        try
        {
            Clipboard.SetText(item.DisplayName);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    [RelayCommand]
    private void OpenLocation(InstalledProgramItemViewModel? item)
    {
        if (item?.HasInstallLocation != true)
        {
            return;
        }

        try
        {
            // Shell execution lets the folder path open in its default handler rather than being
            // run as a program.
            Process.Start(new ProcessStartInfo(item.InstallLocation) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }
}

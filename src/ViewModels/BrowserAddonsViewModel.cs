/*
 * Loads browser add-ons on a background thread into an unfiltered list and shows a filtered view
 * of it for the search box. Each change to Search, and each refresh, rebuilds Rows and resets the
 * selection that CopyAddress reads.
 */
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Synolin.Uninstaller.Domain.Models;
using Synolin.Uninstaller.Infrastructure;

namespace Synolin.Uninstaller.ViewModels;

public partial class BrowserAddonsViewModel : ObservableObject
{
    /// <summary>
    /// Unfiltered rows from the last successful refresh; Rows is only ever rebuilt from this by
    /// Filter.
    /// </summary>
    private AddonRow[] _all = [];

    [ObservableProperty] public partial string Search { get; set; } = "";
    [ObservableProperty] public partial AddonRow[] Rows { get; set; } = [];
    [ObservableProperty] public partial AddonRow? Selected { get; set; }
    [ObservableProperty] public partial string Error { get; set; } = "";
    [ObservableProperty] public partial bool Busy { get; set; }

    partial void OnSearchChanged(string value) => Filter();

    void Filter()
    {
        // A row matches when any of its five fields contains the trimmed search text, ignoring
        // case; a blank search matches every row because every string contains the empty string.
        Rows = _all
            .Where(r => new[] { r.Item.Browser, r.Item.Profile, r.Item.Id, r.Item.Name, r.Item.Permissions }
                .Any(s => s.Contains(Search.Trim(), StringComparison.OrdinalIgnoreCase)))
            .ToArray();
        Selected = Rows.FirstOrDefault();
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        // A second refresh started while one runs is ignored; if reading fails, the previous rows
        // stay and only Error changes.
        if (Busy) return;
        Busy = true;
        try
        {
            var (items, error) = await Task.Run(BrowserAddonReader.ReadAll).ConfigureAwait(true);
            _all = items.Select(item => new AddonRow(item)).ToArray();
            Error = error;
            Filter();
        }
        catch (Exception e)
        {
            Error = e.Message;
        }
        finally
        {
            Busy = false;
        }
    }

    [RelayCommand]
    private void CopyAddress()
    {
        if (Selected is null) return;
        try
        {
            Clipboard.SetText(Selected.Item.Manager);
        }
        catch (Exception e)
        {
            Error = e.Message;
        }
    }
}

public record AddonRow(BrowserAddon Item)
{
    /// <summary>
    /// Expression-bodied, so the icon file is loaded again on every read.
    /// </summary>
    public ImageSource? Icon => ShellIconExtractor.LoadImageFile(Item.IconPath);
}

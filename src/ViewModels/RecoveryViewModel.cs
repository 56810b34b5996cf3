/*
 * Purges expired backups and then gathers backups from every ready fixed drive on a worker thread,
 * sorted newest first, with a selection and joined error text for binding. Busy keeps refresh,
 * retention change and restore/delete from overlapping. Each of these ends in a reload that
 * records per-drive failures instead of stopping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Synolin.Uninstaller.Infrastructure;

namespace Synolin.Uninstaller.ViewModels;

public partial class RecoveryViewModel : ObservableObject
{
    private readonly RecoveryVault _vault = new();

    [ObservableProperty]
    private RecoveryEntry[] _entries = [];

    [ObservableProperty]
    private RecoveryEntry? _selected;

    [ObservableProperty]
    private string _error = "";

    [ObservableProperty]
    private bool _busy;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RetentionIndex))]
    private int _retention;

    /// <summary>
    /// Maps the day count to a picker position: 7, 30 and 90 give 1, 2 and 3, and any other value,
    /// including 0, gives 0.
    /// </summary>
    public int RetentionIndex => Retention switch
    {
        7 => 1,
        30 => 2,
        90 => 3,
        _ => 0,
    };

    public async Task ChangeRetentionAsync(int days)
    {
        if (Busy)
        {
            return;
        }

        try
        {
            _vault.SaveRetention(days);
            // Reloading after the save lets the expiry purge and Retention pick up the new period.
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            Error = ex.Message;
        }
    }

    [RelayCommand]
    public async Task RefreshAsync()
    {
        if (Busy)
        {
            return;
        }

        Busy = true;
        try
        {
            await ReloadAsync([]);
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>
    /// The worker thread also adds to errors, and Error is overwritten, so an empty list clears
    /// earlier messages.
    /// </summary>
    private async Task ReloadAsync(List<string> errors)
    {
        try { Retention = _vault.ReadRetention(); }
        catch (Exception ex) { errors.Add(ex.Message); }

        Entries = await Task.Run(() =>
        {
            var all = new List<RecoveryEntry>();
            foreach (DriveInfo drive in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady))
            {
                // Expiry runs before listing so purged backups are not shown, and a failure here
                // still lets this drive be listed.
                try { _vault.Expire(drive.Name, DateTime.Now); }
                catch (Exception ex) { errors.Add(ex.Message); }
                try { all.AddRange(_vault.List(drive.Name, true)); }
                catch (Exception ex) { errors.Add(ex.Message); }
            }

            return all.OrderByDescending(e => e.Created).ToArray();
        });
        // Preselects the newest available entry, or null if none is available.
        Selected = Entries.FirstOrDefault(e => e.Available);
        Error = string.Join(Environment.NewLine, errors);
    }

    public async Task ApplyAsync(RecoveryEntry[] entries, bool delete)
    {
        if (Busy)
        {
            return;
        }

        Busy = true;
        try
        {
            var errors = new List<string>();
            // Shortest Original first, so C:\App is handled before C:\App\a.dll.
            foreach (RecoveryEntry item in entries.OrderBy(e => e.Original.Length))
            {
                try
                {
                    if (delete)
                    {
                        await Task.Run(() => _vault.DeleteBackup(item));
                    }
                    else
                    {
                        await Task.Run(() => _vault.Restore(item));
                    }
                }
                catch (Exception ex)
                {
                    errors.Add(ex.Message);
                }
            }

            // Passing the collected errors shows them together with any reload errors.
            await ReloadAsync(errors);
        }
        finally
        {
            Busy = false;
        }
    }
}

/*
 * Records what an installer changes inside a folder and lists past records for one product. The
 * user sets Folder and calls BeginAsync, which captures a "before" snapshot and switches into
 * recording. After the installer runs, FinishAsync captures an "after" snapshot, compares the two
 * into a trace, saves it under productId and reloads the list. Busy and Recording guard the calls,
 * so Begin and Finish only run in that order. Changes is computed from the selected trace and the
 * filter, so both notify it by hand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Synolin.Uninstaller.Domain.Models;
using Synolin.Uninstaller.Infrastructure;

namespace Synolin.Uninstaller.ViewModels;

public partial class InstallTraceViewModel : ObservableObject
{
    /// <summary>
    /// Key passed to the store when reading saved traces.
    /// </summary>
    private readonly string productId;
    private readonly InstallTraceStore _store;

    private readonly InstallSnapshotReader _reader;
    /// <summary>
    /// Snapshot taken by BeginAsync; it is null whenever no recording is open.
    /// </summary>
    private InstallSnapshot? _before;
    private string _installer;
    public InstallTraceViewModel(string productId)
    {
        this.productId = productId;
        _store = new();
        _reader = new();
        _installer = "";
        _folder = "";
        _error = "";
        _logs = [];
        _filter = "";
    }

    [ObservableProperty] private string? _folder;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private InstallTrace[] _logs;
    [ObservableProperty] private InstallTrace? _selected;
    [ObservableProperty] private bool _busy;
    [ObservableProperty] private bool _recording;
    [ObservableProperty] private string? _filter;

    /// <summary>
    /// A change is kept when its path, kind or product contains the filter, ignoring case. A null
    /// or empty filter keeps every change, because Contains("") is true. With no selection the
    /// result is empty.
    /// </summary>
    public IEnumerable<InstallChange> Changes => Selected?.Changes
                                                 .Where(c => c.Path.Contains(Filter ?? "",
                                                     StringComparison.OrdinalIgnoreCase) ||
                                                             c.Kind.Contains(Filter ?? "",
                                                                 StringComparison.OrdinalIgnoreCase) ||
                                                             (c.Product?.Contains(Filter ?? "",
                                                                 StringComparison.OrdinalIgnoreCase) ?? false)) ?? [];

    public async Task ReadAsync()
    {
        Busy = true;
        try
        {
            // The store is read on a worker thread. The first entry is then selected, which also
            // refreshes Changes.
            Logs = await Task.Run(() => _store.Read(productId));
            Selected = Logs.FirstOrDefault();
        }
        catch (Exception ex)
        {
            Error = ex.Message;
        }
        finally
        {
            Busy = false;
        }
    }

    partial void OnSelectedChanged(InstallTrace? value)
    {
        // Changes is a computed property with no notification of its own, so a new selection must
        // raise it here.
        OnPropertyChanged(nameof(Changes));
    }

    partial void OnFilterChanged(string? value)
    {
        OnPropertyChanged(nameof(Changes));
    }

    public async Task BeginAsync(string name)
    {
        if (Busy || Recording)
            return;
        Busy = true;
        Error = "";
        try
        {
            this._installer = name;
            // Spaces are trimmed first and quotes second, so  "C:\Apps"  becomes C:\Apps before
            // the snapshot.
            Folder = Folder!.Trim().Trim('"');
            _before = await Task.Run(() => _reader.Capture(Folder));
            // Recording turns on only after the snapshot succeeds, so on failure the view stays
            // idle and shows the error.
            Recording = true;
        }
        catch (Exception ex)
        {
            Error = ex.Message;
        }
        finally
        {
            Busy = false;
        }
    }

    public async Task FinishAsync()
    {
        if (Busy || !Recording || _before == null)
            return;
        Busy = true;
        Error = "";
        try
        {
            await Task.Run(()=>
            {
                // The after snapshot is taken from the same Folder value that the comparison is
                // given.
                var after = _reader.Capture(Folder);
                _store.Save(InstallTrace.Compare(_installer, Folder!, _before!, after));
            });
            // State is cleared only after the save succeeds. If the capture or save throws, the
            // recording stays open, so Finish can be tried again.
            _before = null;
            Recording = false;
            Filter = "";
            // ReadAsync resets Busy in its own finally before this method's finally runs. It
            // reports read errors through Error itself.
            await ReadAsync();
        }
        catch (Exception ex)
        {
            Error = ex.Message;
        }
        finally
        {
            Busy = false;
        }
    }
}

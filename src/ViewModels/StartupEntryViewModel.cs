/*
 * Adapts one immutable StartupEntry record for a table row. Name, publisher, source label and
 * command pass straight through, the icon is fetched on first read and then kept, and the marked
 * and enabled flags raise change notifications. IsEnabled starts from the entry's value but
 * afterwards lives only here. Changing it also raises notifications for the status label, both
 * badge colours and the toggle label, all of which are computed from it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Synolin.Uninstaller.Domain.Models;
using Synolin.Uninstaller.Infrastructure;
using System.Windows.Media;

namespace Synolin.Uninstaller.ViewModels;

/// <summary>
/// One row in the Startup manager. Wraps the immutable <see cref="StartupEntry"/>
/// snapshot and exposes the bits the table needs (icon, status badge, selection).
/// </summary>
public partial class StartupEntryViewModel : ObservableObject
{
    private readonly StartupEntry _entry;
    private bool _iconLoaded;
    private ImageSource? _icon;

    public StartupEntryViewModel(StartupEntry entry)
    {
        _entry = entry;
        // Writes the generated backing field directly, so no change notification is raised during
        // construction.
        _isEnabled = entry.IsEnabled;
    }

    public StartupEntry Entry => _entry;

    public string Name => _entry.Name;
    public string Publisher => _entry.Publisher;
    public string SourceLabel => _entry.SourceLabel;
    public string Command => _entry.Command;

    /// <summary>
    /// Synchronous, cached icon extraction from the resolved executable path.
    /// </summary>
    public ImageSource? Icon
    {
        get
        {
            if (!_iconLoaded)
            {
                // The flag is set before extraction, so a null icon is also cached and extraction
                // is not attempted again for this row.
                _iconLoaded = true;
                _icon = ShellIconExtractor.GetIcon(_entry.ExecutablePath, null);
            }

            return _icon;
        }
    }

    /// <summary>
    /// The manager's bulk delete acts on marked rows. The manager listens for this property's
    /// notification to keep its marked count and label current.
    /// </summary>
    [ObservableProperty] private bool _isMarked;

    [NotifyPropertyChangedFor(nameof(StatusLabel))]
    [NotifyPropertyChangedFor(nameof(StatusBadgeBg))]
    [NotifyPropertyChangedFor(nameof(StatusBadgeFg))]
    [NotifyPropertyChangedFor(nameof(ToggleActionLabel))]
    [ObservableProperty]
    private bool _isEnabled;

    public string StatusLabel => IsEnabled ? "Đang bật" : "Đã tắt";
    public string StatusBadgeBg => IsEnabled ? "#2810B981" : "#2864748B";
    public string StatusBadgeFg => IsEnabled ? "#3DC985" : "#A2AABB";

    /// <summary>
    /// Label for the row's toggle button: shows what clicking will do.
    /// </summary>
    public string ToggleActionLabel => IsEnabled ? "Tắt" : "Bật";
}

/*
 * Wraps one leftover file or registry entry with a checkbox for the removal list. Labels, badge
 * colours and size text are derived from the item's confidence and size on each read. Only
 * IsSelected is observable.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Synolin.Uninstaller.Domain.DeepScan;
using Synolin.Uninstaller.Domain.Models;

namespace Synolin.Uninstaller.ViewModels;

/// <summary>Mục dư kèm ô chọn — tự tích sẵn mục Tin cậy cao, mục cần đối chiếu để người dùng tự tích.</summary>
public partial class SelectableLeftoverItemViewModel : ObservableObject
{
    public LeftoverItem Item { get; }

    public SelectableLeftoverItemViewModel(LeftoverItem item)
    {
        Item = item;
        _isSelected = item.Confidence == LeftoverConfidence.High;
    }

    public string DisplayType => Item.DisplayType;
    public string PathOrKey => Item.PathOrKey;
    public LeftoverConfidence Confidence => Item.Confidence;
    public string ConfidenceLabel => Item.Confidence == LeftoverConfidence.High ? "Tin cậy cao" : "Cần đối chiếu";
    /// <summary>
    /// The background strings carry an alpha prefix, so the badge tint is translucent while the
    /// text colour is opaque.
    /// </summary>
    public string ConfidenceBadgeBg => Item.Confidence == LeftoverConfidence.High ? "#2810B981" : "#28F59E0B";
    public string ConfidenceBadgeFg => Item.Confidence == LeftoverConfidence.High ? "#3DC985" : "#F2B33D";
    /// <summary>
    /// Bytes are converted to whole kilobytes by integer division, so 1500 bytes shows as 1 KB.
    /// Zero or negative sizes show a dash instead.
    /// </summary>
    public string SizeLabel => Item.SizeBytes > 0 ? InstalledProgram.FormatSizeKb(Item.SizeBytes / 1024) : "—";

    [ObservableProperty]
    private bool _isSelected;
}

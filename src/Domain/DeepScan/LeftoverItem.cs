/*
 * Describes one leftover found in a deep scan: its kind, location, confidence, size and, for
 * registry entries, hive, value name and view, plus a display label.
 */
using Microsoft.Win32;

namespace Synolin.Uninstaller.Domain.DeepScan;

public class LeftoverItem
{
    public LeftoverKind Kind { get; set; }
    /// <summary>
    /// Holds a file-system path or a registry key. InstallEvidence matches it ignoring case.
    /// </summary>
    public string PathOrKey { get; set; } = string.Empty;
    public string RegistrySubKey { get; set; } = string.Empty;
    public LeftoverConfidence Confidence { get; set; }
    /// <summary>
    /// Only InstallEvidence.Annotate sets this, and only for directory, file and shortcut kinds.
    /// </summary>
    public bool RecordedDuringInstall { get; set; }
    public long SizeBytes { get; set; }
    public RegistryHive RegistryHive { get; set; }
    /// <summary>
    /// This has no initializer, so it stays null until assigned.
    /// </summary>
    public string RegistryValueName { get; set; }
    public RegistryView RegistryViewKind { get; set; } = RegistryView.Default;

    /// <summary>
    /// Any unlisted kind falls back to the generic label.
    /// </summary>
    public string DisplayType => Kind switch
    {
        LeftoverKind.Directory => "Thư mục",
        LeftoverKind.File => "Tệp",
        LeftoverKind.Shortcut => "Shortcut",
        LeftoverKind.RegistryKey => "Khóa Registry",
        LeftoverKind.RegistryValue => "Giá trị Registry",
        LeftoverKind.Service => "Dịch vụ",
        LeftoverKind.ScheduledTask => "Tác vụ lịch trình",
        _ => "Khác"
    };
}

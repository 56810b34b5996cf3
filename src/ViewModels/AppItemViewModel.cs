/*
 * Wraps one app cleaner as a bindable list row. The cleaner supplies the row's fixed identity
 * through pass-through properties. Labels, counts, flags and badge colours are derived from the
 * observable status, detection result, volume paths and review components. Derived properties are
 * recomputed on every read, and the NotifyPropertyChangedFor lists on those fields are what make
 * bound views re-read them after an assignment. Status alone drives badge colours and the action
 * gates, while the detection result also decides whether the row counts as checked at all.
 */
namespace Synolin.Uninstaller.ViewModels;

using System.Windows.Media;

using CommunityToolkit.Mvvm.ComponentModel;

using Synolin.Uninstaller.Domain;
using Synolin.Uninstaller.Infrastructure;

public partial class AppItemViewModel(IAppCleaner cleaner) : ObservableObject
{
    [ObservableProperty]
    private bool _isMarked;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusLabel), nameof(StatusBadgeBackground), nameof(StatusBadgeForeground), nameof(StatusDotColor),
        nameof(CanUninstall), nameof(CanClean), nameof(HasTraces), nameof(TraceSummary), nameof(IsNeedsAction), nameof(IsClean), nameof(CanMark))]
    private DetectionStatus _status;

    /// <summary>
    /// The cleaner is fixed at construction, so the pass-through properties below never change and
    /// raise no notifications.
    /// </summary>
    public IAppCleaner Cleaner { get; } = cleaner;

    [ObservableProperty]
    private string _lastResult = "";

    public TargetApp AppType => this.Cleaner.AppType;
    public string DisplayName => this.Cleaner.DisplayName;
    public string Description => this.Cleaner.Description;
    public bool SupportsOfficialUninstall => this.Cleaner.SupportsOfficialUninstall;
    public bool SupportsPreventReinstall => this.Cleaner.SupportsPreventReinstall;
    /// <summary>
    /// Several products share one group label, and any app type not named here falls to the generic
    /// system-app label.
    /// </summary>
    public string Category => this.AppType switch
    {
        TargetApp.WpsOffice => "Bộ ứng dụng văn phòng",
        TargetApp.CocCoc => "Trình duyệt Web",
        TargetApp.McAfee or TargetApp.Avg or TargetApp.TrendMicro or TargetApp.Bkav or TargetApp.Avast or TargetApp.Eset
            or TargetApp.Huorong or TargetApp.Rav or TargetApp.BluPro => "Bảo mật & Antivirus",
        TargetApp.Qihoo360 => "Bảo vệ & Tối ưu",
        TargetApp.Avira => "Bảo mật & Tối ưu",
        _ => "Ứng dụng hệ thống"
    };
    // Bundled logo by default; SetProductIcon can swap in another.
    private ImageSource? _icon;
    /// <summary>
    /// Loaded lazily on first read and cached in _icon, so the bundled lookup runs once unless
    /// SetProductIcon replaces it.
    /// </summary>
    public ImageSource? Icon => this._icon ??= ProductIcons.Bundled(this.AppType);

    /// <summary>
    /// Passing null restores the bundled logo rather than clearing the icon, and SetProperty raises
    /// Icon only when the new value differs.
    /// </summary>
    internal void SetProductIcon(ImageSource? source) =>
        this.SetProperty(ref this._icon, source ?? ProductIcons.Bundled(this.AppType), nameof(Icon));

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FolderCount), nameof(RegistryCount), nameof(ServiceCount), nameof(HasTraces), nameof(CanClean),
        nameof(HasOfficialUninstaller), nameof(HasUninstallerLabel), nameof(UninstallerPath), nameof(TraceSummary),
        nameof(IsNeedsAction), nameof(IsClean), nameof(StatusLabel), nameof(CanMark), nameof(UninstallLabel), nameof(ProfileLabel), nameof(HasProfiles))]
    private DetectionResult? _detectionResult;

    /// <summary>
    /// SettingsRequired is read through a null check, so a missing result or a false flag both
    /// select the official-uninstall label.
    /// </summary>
    public string UninstallLabel => this.DetectionResult?.SettingsRequired == true
        ? "Gỡ trong Cài đặt Windows…"
        : "Gỡ cài đặt chính thức";

    /// <summary>
    /// A null result makes the comparison false, so no profiles show before detection.
    /// </summary>
    public bool HasProfiles => this.DetectionResult?.PreservedProfiles.Count > 0;
    public string ProfileLabel => $"Hồ sơ được giữ lại ({this.DetectionResult?.PreservedProfiles.Count ?? 0})";

    /// <summary>
    /// Notifications fire only when a new array is assigned; changing elements in place leaves
    /// bound views stale.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNeedsAction), nameof(IsClean), nameof(StatusLabel), nameof(VolumeLabel), nameof(FolderCount), nameof(TraceSummary))]
    private string[] _volumePaths = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNeedsAction), nameof(IsClean), nameof(StatusLabel), nameof(TraceSummary), nameof(ReviewLabel), nameof(HasComponents))]
    private string[] _reviewComponents = [];
    public bool HasComponents => this.ReviewComponents.Length > 0;
    public string ReviewLabel => $"Cần đối chiếu ({this.ReviewComponents.Length})";
    /// <summary>
    /// HasReview has no backing field and is read fresh by IsNeedsAction, IsClean, StatusLabel and
    /// TraceSummary.
    /// </summary>
    public bool HasReview => this.HasComponents || this.VolumePaths.Length > 0;
    public string VolumeLabel => $"Trên các ổ đĩa ({this.VolumePaths.Length})";

    [ObservableProperty]
    private DateTimeOffset? _lastChecked;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanUninstall), nameof(CanClean))]
    private bool _isBusy;

    /// <summary>
    /// Merges detected paths with volume paths case-insensitively; for example, found "C:\A" and
    /// "C:\B" plus volume "c:\a" and "D:\X" count 3.
    /// </summary>
    public int FolderCount => (this.DetectionResult?.FoundPaths ?? [])
        .Concat(this.VolumePaths)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .Count();
    public int RegistryCount => this.DetectionResult?.FoundRegistryKeys.Count ?? 0;
    public int ServiceCount => this.DetectionResult?.FoundServices.Count ?? 0;
    /// <summary>
    /// Unlike FolderCount, only detected paths count here, so volume paths alone never set
    /// HasTraces, while an uninstaller path alone does.
    /// </summary>
    public bool HasTraces => (this.DetectionResult?.FoundPaths.Count > 0)
        || this.RegistryCount > 0
        || this.ServiceCount > 0
        || !string.IsNullOrEmpty(this.DetectionResult?.UninstallerPath);
    public bool HasOfficialUninstaller => !string.IsNullOrEmpty(this.DetectionResult?.UninstallerPath);
    public string HasUninstallerLabel => this.HasOfficialUninstaller ? "Có sẵn" : "Không";
    public string? UninstallerPath => this.DetectionResult?.UninstallerPath;
    /// <summary>
    /// This is not the exact opposite of IsClean: a status outside the three named values, with no
    /// traces or review items, makes both false.
    /// </summary>
    public bool IsNeedsAction => this.HasReview
        || this.Status == DetectionStatus.Installed
        || this.Status == DetectionStatus.RemnantsOnly
        || this.HasTraces;
    public bool IsClean => !this.HasReview && this.Status == DetectionStatus.NotDetected && !this.HasTraces;

    /// <summary>
    /// IsBusy blocks both actions while an operation runs, which is why its change notifies these
    /// two.
    /// </summary>
    public bool CanUninstall => this.Status == DetectionStatus.Installed && !this.IsBusy;
    public bool CanClean => (this.Status == DetectionStatus.Installed
        || this.Status == DetectionStatus.RemnantsOnly
        || this.HasTraces) && !this.IsBusy;
    /// <summary>
    /// Marking is offered only for traces left by an app that is not currently installed.
    /// </summary>
    public bool CanMark => this.DetectionResult is not null && this.Status != DetectionStatus.Installed && this.HasTraces;

    public string TraceSummary
    {
        get
        {
            // Nothing found and no detection gives a dash, matching the IsClean condition.
            if (!this.HasTraces && !this.HasReview && this.Status == DetectionStatus.NotDetected)
            {
                return "—";
            }

            var parts = new List<string>();
            if (this.FolderCount > 0)
            {
                parts.Add($"{this.FolderCount} thư mục");
            }

            if (this.RegistryCount > 0)
            {
                parts.Add($"{this.RegistryCount} khóa registry");
            }

            if (this.ServiceCount > 0)
            {
                parts.Add($"{this.ServiceCount} dịch vụ");
            }

            if (this.HasComponents)
            {
                parts.Add($"{this.ReviewComponents.Length} mục cần đối chiếu");
            }

            // With no counted items, an uninstaller still yields a message; for example, 2 folders
            // and 1 service join to "2 thư mục • 1 dịch vụ".
            return parts.Count switch 
            { 
                0 when this.HasOfficialUninstaller => "Có trình gỡ cài đặt", 
                0 => "—",
                _ => string.Join(" • ", parts) 
            };
        } 
    }

    /// <summary>
    /// Without a detection result the row reads as unchecked whatever Status holds, and a
    /// not-detected app with review items or volume paths gets the review label instead.
    /// </summary>
    public string StatusLabel => this.DetectionResult switch
    {
        null => "Chưa kiểm tra",
        _ => this.Status switch
        {
            DetectionStatus.Installed => "Đã cài đặt",
            DetectionStatus.RemnantsOnly => "Phát hiện tàn dư",
            DetectionStatus.NotDetected when this.HasReview => "Cần đối chiếu",
            DetectionStatus.NotDetected => "Chưa phát hiện",
            _ => "Chưa kiểm tra"
        }
    };

    /// <summary>
    /// Colours are returned as hex strings keyed only on Status, so unlike StatusLabel they do not
    /// wait for a detection result.
    /// </summary>
    public string StatusBadgeBackground => this.Status switch
    {
        DetectionStatus.Installed => "#28F59E0B",
        DetectionStatus.RemnantsOnly => "#28EF4444",
        DetectionStatus.NotDetected => "#2810B981",
        _ => "#2864748B"
    };

    public string StatusBadgeForeground => this.Status switch
    {
        DetectionStatus.Installed => "#F59E0B",
        DetectionStatus.RemnantsOnly => "#EF4444",
        DetectionStatus.NotDetected => "#10B981",
        _ => "#94A3B8"
    };

    public string StatusDotColor => this.Status switch
    {
        DetectionStatus.Installed => "#F59E0B",
        DetectionStatus.RemnantsOnly => "#EF4444",
        DetectionStatus.NotDetected => "#10B981",
        _ => "#64748B"
    };
}

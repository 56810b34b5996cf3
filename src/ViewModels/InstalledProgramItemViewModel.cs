/*
 * Wraps one installed program for the list view, working out once at construction a folded search
 * key, an architecture label and a drive root. The icon is loaded lazily on first read and kept.
 * The estimated size is an observable field, so changing it also refreshes the formatted size
 * text. Most other properties read straight through to the wrapped program, but HasInstallLocation
 * checks the disk each time it is read.
 */
using System.IO;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Synolin.Uninstaller.Domain.Models;
using Synolin.Uninstaller.Infrastructure;
using Synolin.Uninstaller.Views;

namespace Synolin.Uninstaller.ViewModels;

/// <summary>Dòng ứng dụng đã cài — wrap <see cref="InstalledProgram"/> cho UI.</summary>
public partial class InstalledProgramItemViewModel : ObservableObject
{
    public InstalledProgram Program { get; }

    public InstalledProgramItemViewModel(InstalledProgram program)
    {
        Program = program;
        // Khoá tìm kiếm gộp tên + hãng + phiên bản, đã bỏ dấu và hạ chữ — lọc nhanh mà không
        // phải dựng lại chuỗi trên mỗi phím bấm.
        SearchKey = AppSearch.Fold(
            $"{program.DisplayName} {program.Publisher} {program.DisplayVersion}");
        // Nhãn kiến trúc được suy đoán 1 lần khi tạo dòng rồi lưu lại.
        Architecture = AppSearch.Architecture(program.DisplayName);
        // Ổ đĩa rút từ thư mục cài; đường dẫn không đầy đủ thì ghi "Chưa rõ".
        Drive = Path.IsPathFullyQualified(program.InstallLocation)
            ? Path.GetPathRoot(program.InstallLocation)!
            : "Chưa rõ";
        // Assigned to the backing field rather than the generated property, so construction raises
        // no change notification.
        _estimatedSizeKb = program.EstimatedSizeKb;
    }

    /// <summary>Ổ đĩa nơi ứng dụng nằm ("C:\"), rút ra từ <see cref="InstalledProgram.InstallLocation"/>.</summary>
    public string Drive { get; }

    /// <summary>Nhãn kiến trúc — xem <see cref="AppSearch.Architecture"/>.</summary>
    public string Architecture { get; }

    /// <summary>Khoá tìm kiếm đã bỏ dấu và hạ chữ.</summary>
    public string SearchKey { get; }

    public string  DisplayName    => Program.DisplayName;
    public string  Publisher      => Program.Publisher;
    public string  DisplayVersion => Program.DisplayVersion;
    public string  InstallDateRaw => Program.InstallDateRaw;
    public string  InstallDateFormatted => Program.InstallDateFormatted;
    public string  InstallLocation => Program.InstallLocation;
    /// <summary>
    /// The install folder must be non-blank and must still exist on disk when this is read, so a
    /// program whose folder was deleted reports false.
    /// </summary>
    public bool    HasInstallLocation => !string.IsNullOrWhiteSpace(Program.InstallLocation)
                                         && Directory.Exists(Program.InstallLocation);

    /// <summary>
    /// Recomputed on every read, and the size field below notifies this name, so the UI text
    /// follows size updates.
    /// </summary>
    public string SizeFormatted => InstalledProgram.FormatSizeKb(EstimatedSizeKb);

    public bool IsSpecializedApp => Program.MatchedTargetApp != null;
    /// <summary>
    /// Programs flagged as system components are not offered for uninstall.
    /// </summary>
    public bool CanUninstall     => !Program.IsSystemComponent;

    public string SpecializedBadgeText
    {
        get
        {
            if (!IsSpecializedApp)
                return string.Empty;

            return "Có bộ dọn chuyên sâu";
        }
    }

    private bool _iconLoaded;
    private ImageSource? _icon;

    /// <summary>
    /// Icon tải lười — nạp một lần rồi giữ trong instance.
    /// </summary>
    public ImageSource? Icon
    {
        get
        {
            if (!_iconLoaded)
            {
                // The flag is set before loading, so a null or failed result is not retried on
                // later reads.
                _iconLoaded = true;
                // Thử file ảnh trước, rồi tới EXE/Shell, cuối cùng là biểu tượng dựng sẵn.
                _icon = ShellIconExtractor.LoadImageFile(Program.DisplayIconRaw)
                     ?? ShellIconExtractor.GetIcon(Program.DisplayIconRaw, Program.IsSystemComponent
                             ? null
                             : Program.InstallLocation)
                     ?? ProgramSymbols.For(DisplayName, Program.IsSystemComponent,
                            Program.IsWindowsInstaller);
            }
            return _icon;
        }
    }

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private bool _isMarked;

    /// <summary>
    /// Setting EstimatedSizeKb also raises change notification for SizeFormatted.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SizeFormatted))]
    private long _estimatedSizeKb;
}

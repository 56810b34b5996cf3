namespace Synolin.Uninstaller.Domain.Models;

using Microsoft.Win32;

/// <summary>
/// Một chương trình đã cài trên máy, build từ key Uninstall trong registry.
/// Đây là mô hình dữ liệu thuần (POCO), cố ý không phụ thuộc vào WPF.
/// </summary>
public class InstalledProgram
{
    /// <summary>
    /// Khoá định danh rút gọn, dạng "{Hive}\{đường-dẫn-đã-canonical-hoá}", duy nhất trên toàn máy.
    /// </summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// Đường dẫn registry đầy đủ, ví dụ: "HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\GoogleChrome".
    /// </summary>
    public string RegistryKeyPath { get; set; } = string.Empty;

    /// <summary>
    /// Tên hive ở dạng chuỗi, ví dụ: "HKLM" / "HKCU" — để UI hiển thị cho người dùng.
    /// </summary>
    public string RegistryHiveName { get; set; } = string.Empty;

    /// <summary>
    /// Hive gốc của key vừa tìm được (HKLM hoặc HKCU), phục vụ cho thao tác xoá registry ở Phase 3.
    /// </summary>
    public RegistryHive RegistryHive { get; set; }

    /// <summary>
    /// View registry (nhánh 32/64 bit) nơi key vừa được tìm thấy. Phase 3 cần đúng view này khi mở lại để xoá.
    /// </summary>
    public RegistryView RegistryViewKind { get; set; } = RegistryView.Default;

    /// <summary>
    /// Đường dẫn tương đối của key trong hive, ví dụ: "SOFTWARE\WOW6432Node\Microsoft\...".
    /// </summary>
    public string RegistrySubKey { get; set; } = string.Empty;

    /// <summary>
    /// Tên hiển thị đã được hỗ trợ dọn ký tự rác (DisplayName trong registry).
    /// </summary>
    public string DisplayName { get; set; } = string.Empty;

    /// <summary>
    /// Nhà phát hành (đã dọn ký tự điều khiển).
    /// </summary>
    public string Publisher { get; set; } = string.Empty;

    /// <summary>
    /// Phiên bản hiển thị.
    /// </summary>
    public string DisplayVersion { get; set; } = string.Empty;

    /// <summary>
    /// Ngày cài thô (định dạng yyyyMMdd, giá trị gốc trong registry).
    /// </summary>
    public string InstallDateRaw { get; set; } = string.Empty;

    /// <summary>
    /// Ngày cài đã format để hiển thị (dd/MM/yyyy), "—" nếu không parse được.
    /// </summary>
    public string InstallDateFormatted { get; set; } = "—";

    /// <summary>
    /// Dung lượng ước tính theo đơn vị KB (giá trị gốc EstimatedSize trong registry).
    /// </summary>
    public long EstimatedSizeKb { get; set; }

    /// <summary>
    /// Thư mục cài đặt đã dọn.
    /// </summary>
    public string InstallLocation { get; set; } = string.Empty;

    /// <summary>
    /// Câu lệnh gỡ cài đặt đầy đủ (có thể chứa khoảng trắng/đường dẫn đặc biệt).
    /// </summary>
    public string UninstallString { get; set; } = string.Empty;

    /// <summary>
    /// Tiền trình/đối số gỡ im lặng (không hiển thị hộp thoại) nếu nhà phát hành có hỗ trợ.
    /// </summary>
    public string QuietUninstallString { get; set; } = string.Empty;

    /// <summary>
    /// Icon lấy được từ registry (DisplayIcon) — có thể là đường dẫn file hoặc "path,index".
    /// </summary>
    public string DisplayIconRaw { get; set; } = string.Empty;

    /// <summary>
    /// Có dùng Windows Installer hay không (giá trị WindowsInstaller = 1 trong registry).
    /// </summary>
    public bool IsWindowsInstaller { get; set; }

    /// <summary>
    /// Có phải "thành phần hệ thống" (giá trị SystemComponent = 1) — nếu đúng, có thể ẩn do UI.
    /// </summary>
    public bool IsSystemComponent { get; set; }

    /// <summary>
    /// Nếu bản ghi registry khớp với một app mục tiêu (TargetApp) đã biết (VD: Adobe, games,...),
    /// giá trị này cho biết tên app đó; null nếu không khớp — UI dùng để thêm badge gắn cờ.
    /// </summary>
    public TargetApp? MatchedTargetApp { get; set; }

    /// <summary>
    /// Hỗ trợ hiển thị cho UI — đổi dung lượng KB thành chuỗi KB/MB/GB.
    /// </summary>
    public static string FormatSizeKb(long sizeKb) { if (sizeKb <= 0) return "—"; var mb = sizeKb / 1024.0; return mb >= 1024 ? $"{mb / 1024:0.00} GB" : mb >= 1 ? $"{mb:0.0} MB" : $"{sizeKb} KB"; }

	/// <summary>
	/// Hỗ trợ parse ngày cài từ registry — bọc đủ nhánh trả kết quả để mọi đường đều có giá trị phù hợp.
	/// </summary>
	public static string FormatInstallDate(string raw) { if (string.IsNullOrWhiteSpace(raw)) return "—"; var t = raw.Trim(); if (t.Length == 8 && int.TryParse(t, out var n)) return $"{t[6..8]}/{t[4..6]}/{t[0..4]}"; return DateTime.TryParse(t, out var d) ? d.ToString("dd/MM/yyyy") : "—"; }
}

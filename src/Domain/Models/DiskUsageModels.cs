/*
 * Records for drive usage, scanned folder sections, and temp-file candidates, plus DiskRules,
 * which maps each folder to a category label. Byte labels chain together: DiskSection.Format
 * handles values under 1 MiB itself and passes larger values to DriveStorage.FormatBytes, which
 * converts them to KB for InstalledProgram.FormatSizeKb.
 */
namespace Synolin.Uninstaller.Domain.Models;

using System.IO;
using System.Linq;
using System.Collections.Generic;

public record TempCandidate(string Path, long Bytes, DateTime ModifiedUtc)
{
    public string Size => DiskSection.Format(Bytes);
    public DateTime Modified => ModifiedUtc.ToLocalTime();
}

public record DiskSection(string Name, long Bytes, int Files)
{
    public string Size => Format(Bytes);
    /// <summary>
    /// For example, 1,500 bytes gives "1.5 KB" (1500/1024 rounded to one digit), and 2,097,152
    /// bytes goes through FormatBytes as 2048 KB, giving "2.0 MB".
    /// </summary>
    public static string Format(long bytes) => bytes < 1_024 ? $"{bytes} B" : bytes < 1_048_576 ? $"{bytes / 1024.0:N1} KB" : DriveStorage.FormatBytes(bytes);
}
public record DiskSummary(DiskSection[] Sections, DiskSection[] Folders, TempCandidate[] Candidates, int Skipped, string FirstError);

public sealed class DiskRules
{
	readonly HashSet<string> _apps;
	readonly string _windows;
	public string Temp { get; }
	/// <summary>
	/// App paths are stored without trailing separators and matched case-insensitively, so each
	/// folder passed to Classify must also lack a trailing separator.
	/// </summary>
	public DiskRules(IEnumerable<string> apps, string windows, string temp) => (_apps, _windows, Temp) = (new(apps.Select(Path.TrimEndingDirectorySeparator), StringComparer.OrdinalIgnoreCase), windows, temp);
	/// <summary>
	/// The order of checks matters: a recycle-bin, recovery or temp parent label always carries
	/// over to its children. A known game or cache folder name overrides an inherited game or cache
	/// label. Anything unmatched inherits the parent's label.
	/// </summary>
	public string Classify(string folder, string parent)
	{
		var n = Path.GetFileName(folder).ToLowerInvariant();
		if (parent is "Thùng rác" or "Kho khôi phục" or "Tệp tạm") return parent;
		if (folder.Equals(Temp, StringComparison.OrdinalIgnoreCase)) return "Tệp tạm";
		if (folder.Equals(_windows, StringComparison.OrdinalIgnoreCase)) return "Windows";
		if (n == "$recycle.bin") return "Thùng rác";
		if (n == "synolinuninstaller.recovery") return "Kho khôi phục";
		if (n is "steamapps" or "xboxgames" or "riot games" or "epic games") return "Trò chơi";
		if (n is "cache" or "gpucache" or "code cache" or "shadercache") return "Bộ nhớ đệm";
		if (parent is "Trò chơi" or "Bộ nhớ đệm") return parent;
		if (n is "program files" or "program files (x86)" or "windowsapps" || _apps.Contains(folder)) return "Ứng dụng";
		if (n == "users") return "Dữ liệu người dùng";
		return parent;
	}
	/// <summary>
	/// Only ".tmp" files that sit directly in Temp, not in its subfolders, qualify, and only if
	/// they were modified at least seven days before nowUtc.
	/// </summary>
	public bool CanArchive(TempCandidate item, DateTime nowUtc) => string.Equals(Path.GetDirectoryName(item.Path), Temp, StringComparison.OrdinalIgnoreCase) && Path.GetExtension(item.Path).Equals(".tmp", StringComparison.OrdinalIgnoreCase) && item.ModifiedUtc <= nowUtc.AddDays(-7);
}

public sealed record StorageApp(string Name, string Path, long EstimatedBytes, StorageGroup Group, string IconPath = "", TargetApp? Target = null)
{
    public string SizeLabel => DriveStorage.FormatBytes(EstimatedBytes);
}

public sealed record DriveStorage(string Name, long Capacity, long Free, IReadOnlyList<StorageApp> Apps)
{
    /// <summary>
    /// Clamped so that a reported Free above Capacity yields zero rather than a negative value.
    /// </summary>
    public long Used => Math.Max(0, Capacity - Free);
    public string UsedLabel => FormatBytes(Used);
    public string CapacityLabel => FormatBytes(Capacity);
    public string FreeLabel => FormatBytes(Free);
    /// <summary>
    /// Zero bytes shows "0 MB". Any smaller count, down to under 1 KB, is raised to 1 KB and shows
    /// "1 KB".
    /// </summary>
    public double UsedPercent => Capacity <= 0 ? 0 : 100.0 * Used / Capacity; public static string FormatBytes(long bytes) => bytes == 0 ? "0 MB" : InstalledProgram.FormatSizeKb(Math.Max(1, bytes / 1024));
}

/*
 * Reads uninstall entries from the 64-bit and 32-bit HKLM views and from HKCU, turning each usable
 * subkey into an InstalledProgram. LoadAll filters out system components, updates and entries
 * without a name or uninstall command, and drops repeated name/version pairs unless verify is set.
 * It fills in a missing install location from DisplayIcon or the uninstall command. Each entry is
 * matched to a specialised removal target by name and publisher. RegistrationExists and
 * EstimateDirectorySizeKb serve later checks on a single program.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Synolin.Uninstaller.Domain.Models;
using Synolin.Uninstaller.Domain.DeepScan;
using Synolin.Uninstaller.Domain;

namespace Synolin.Uninstaller.Infrastructure;

/// <summary>
/// Đọc danh sách ứng dụng đã cài từ Windows registry.
/// </summary>
public class InstalledProgramsRepository
{
    private const string UninstallSubKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>
    /// Rechecks that the program's subkey still exists in the same hive and view it was read from;
    /// an entry without a subkey counts as absent.
    /// </summary>
    public bool RegistrationExists(InstalledProgram program)
    {
        if (string.IsNullOrEmpty(program.RegistrySubKey)) return false;
        using var root = RegistryKey.OpenBaseKey(program.RegistryHive, program.RegistryViewKind);
        using var key = root.OpenSubKey(program.RegistrySubKey);
        return key is not null;
    }

    /// <summary>Tải ứng dụng. Mặc định bỏ qua mục hệ thống, bản cập nhật và bản vá.</summary>
    /// <param name="includeSystem">Trả cả thành phần hệ thống và bản cập nhật.</param>
    /// <param name="verify">True: đối chiếu tức thời trước khi gỡ; dùng cho từng dòng đang chờ gỡ.</param>
    public IReadOnlyList<InstalledProgram> LoadAll(bool includeSystem = false,
                                                   bool verify = false)
    {
        var list = new List<InstalledProgram>();
        // Case-insensitive key of name, version and system flag. Without verify, the first view to
        // list a product wins, so a 64-bit HKLM entry hides an identical 32-bit or HKCU one.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The order sets which duplicate survives. Both HKLM views share the name "HKLM", so the
        // view is also kept in Id and RegistryKeyPath to tell them apart.
        foreach (var (hive, view, hiveName) in new[]
        {
            (RegistryHive.LocalMachine, RegistryView.Registry64, "HKLM"),
            (RegistryHive.LocalMachine, RegistryView.Registry32, "HKLM"),
            (RegistryHive.CurrentUser, RegistryView.Default, "HKCU")
        })
        {
            // Without verify, a read error skips only this hive and view; with verify, it
            // propagates to the caller.
            try
            {
                using var root = RegistryKey.OpenBaseKey(hive, view);
                using var parent = root.OpenSubKey(UninstallSubKey);
                // A hive or view without the Uninstall key is skipped.
                if (parent is null) continue;
                foreach (var subKeyName in parent.GetSubKeyNames())
                {
                    using var key = parent.OpenSubKey(subKeyName);
                    if (key is null) continue;
                    bool systemComponent = IsSystemEntry(key);
                    if (systemComponent && !includeSystem) continue;
                    string name = (key.GetValue("DisplayName") as string)?.Trim() ?? string.Empty;
                    string uninstall = (key.GetValue("UninstallString") as string)?.Trim()
                        ?? string.Empty;
                    string quiet = (key.GetValue("QuietUninstallString") as string)?.Trim()
                        ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    // Non-system entries need some uninstall command; system entries are kept
                    // without one so they can still be listed when includeSystem is set.
                    if (!systemComponent && string.IsNullOrWhiteSpace(uninstall) &&
                        string.IsNullOrWhiteSpace(quiet)) continue;

                    string version = (key.GetValue("DisplayVersion") as string)?.Trim()
                        ?? string.Empty;
                    string identity = $"{name}|{version}|{systemComponent}";
                    // With verify set, duplicates are all returned, so each physical registry
                    // entry can be checked on its own.
                    if (!verify && !seen.Add(identity)) continue;
                    string installDate = (key.GetValue("InstallDate") as string)?.Trim()
                        ?? string.Empty;
                    // Surrounding double quotes are removed, so a quoted C:\Program Files\App
                    // becomes the bare path.
                    string installLocation = ((key.GetValue("InstallLocation") as string)?.Trim()
                        ?? string.Empty).Trim('"');
                    string displayIcon = (key.GetValue("DisplayIcon") as string)?.Trim()
                        ?? string.Empty;
                    string publisher = (key.GetValue("Publisher") as string)?.Trim()
                        ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(installLocation))
                        installLocation = InferInstallLocation(displayIcon, uninstall);

                    long estimatedSize = 0;
                    // EstimatedSize is accepted as DWORD or QWORD and kept in KB; zero, negative
                    // or other value types leave 0.
                    if (key.GetValue("EstimatedSize") is int kb && kb > 0) estimatedSize = kb;
                    else if (key.GetValue("EstimatedSize") is long kl && kl > 0) estimatedSize = kl;

                    // Only a DWORD equal to 1 marks a Windows Installer entry; other types or
                    // values give false.
                    bool windowsInstaller = (key.GetValue("WindowsInstaller") as int?) == 1;
                    string subKey = UninstallSubKey + "\\" + subKeyName;
                    string viewSuffix = view == RegistryView.Registry32 ? " (32-bit)" : string.Empty;
                    // Id is hive name, view and subkey name, such as HKLM:Registry32:App.
                    // RegistryKeyPath appends " (32-bit)" only for the 32-bit view.
                    var program = new InstalledProgram
                    {
                        Id = $"{hiveName}:{view}:{subKeyName}",
                        RegistryHive = hive,
                        RegistryHiveName = hiveName,
                        RegistryViewKind = view,
                        RegistrySubKey = subKey,
                        RegistryKeyPath = hiveName + "\\" + subKey + viewSuffix,
                        DisplayName = name,
                        Publisher = string.IsNullOrWhiteSpace(publisher) ? "—" : publisher,
                        DisplayVersion = string.IsNullOrWhiteSpace(version) ? "—" : version,
                        InstallDateRaw = installDate,
                        InstallDateFormatted = InstalledProgram.FormatInstallDate(installDate),
                        InstallLocation = installLocation,
                        UninstallString = uninstall,
                        QuietUninstallString = quiet,
                        DisplayIconRaw = displayIcon,
                        EstimatedSizeKb = estimatedSize,
                        IsWindowsInstaller = windowsInstaller,
                        IsSystemComponent = systemComponent,
                        // Không hiển thị gỡ chuyên sâu trên thành phần Windows hoặc bản cập nhật.
                        MatchedTargetApp = systemComponent ? null : MatchSpecializedApp(name, publisher)
                    };
                    list.Add(program);
                }
            }
            catch when (!verify)
            {
                // Không chặn toàn bộ danh sách nếu một nhánh registry không đọc được.
            }
        }
        // Sorted by display name, ignoring case.
        return list.OrderBy(p => p.DisplayName, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// An entry counts as a system entry if SystemComponent is DWORD 1, if it has any
    /// ParentKeyName, or if its ReleaseType is one of the four update kinds listed, compared
    /// ignoring case.
    /// </summary>
    private static bool IsSystemEntry(RegistryKey key)
    {
        if ((key.GetValue("SystemComponent") as int?) == 1)
            return true;
        if (!string.IsNullOrWhiteSpace(key.GetValue("ParentKeyName") as string))
            return true;

        var releaseType = (key.GetValue("ReleaseType") as string)?.Trim() ?? string.Empty;
        return releaseType.Equals("Security Update", StringComparison.OrdinalIgnoreCase)
            || releaseType.Equals("Update", StringComparison.OrdinalIgnoreCase)
            || releaseType.Equals("Hotfix", StringComparison.OrdinalIgnoreCase)
            || releaseType.Equals("Update Rollup", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// DisplayIcon is tried first, then the uninstall command, each with arguments stripped by
    /// SafePathPolicy.
    /// </summary>
    private static string InferInstallLocation(string displayIcon, string uninstallString)
    {
        // Ưu tiên khai báo DisplayIcon; sau đó thử trong chuỗi gỡ bỏ đã tách tham số.
        string? candidate =
            SafePathPolicy.ExtractExecutablePathFromCommand(displayIcon, true)
            ?? SafePathPolicy.ExtractExecutablePathFromCommand(uninstallString, true);
        // The extracted path must name an existing file, or no location is inferred.
        if (string.IsNullOrWhiteSpace(candidate) || !File.Exists(candidate))
            return string.Empty;
        // Any path containing System32, SysWOW64 or Package Cache gives no location.
        if (candidate.Contains(@"\Windows\System32", StringComparison.OrdinalIgnoreCase) ||
            candidate.Contains(@"\Windows\SysWOW64", StringComparison.OrdinalIgnoreCase) ||
            candidate.Contains(@"\Package Cache", StringComparison.OrdinalIgnoreCase))
            return string.Empty;
        var directory = Path.GetDirectoryName(candidate);
        // The parent folder is returned only if it exists and SafePathPolicy allows deleting it;
        // otherwise the result is empty.
        return !string.IsNullOrWhiteSpace(directory) &&
               Directory.Exists(directory) &&
               SafePathPolicy.IsSafeToDeleteDirectory(directory) ? directory : string.Empty;
    }

    /// <summary>
    /// Sums file sizes under the path down to maxDepth folder levels and returns whole KB. It
    /// returns 0 for empty, missing or disallowed paths, and skips unreadable files and folders.
    /// </summary>
    public static long EstimateDirectorySizeKb(string path, int maxDepth = 4)
    {
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path) ||
            !SafePathPolicy.IsSafeToDeleteDirectory(path)) return 0;
        long totalBytes = 0;
        var pending = new Stack<(string Path, int Depth)>();
        pending.Push((path, 0));
        while (pending.Count > 0)
        {
            var (current, depth) = pending.Pop();
            try
            {
                foreach (var file in Directory.EnumerateFiles(current))
                    try
                    {
                        totalBytes += new FileInfo(file).Length;
                    }
                    catch
                    {
                        // Bỏ qua tệp tin bị khóa trong lúc ước tính kích thước gợi ý.
                    }
                // The path itself is depth 0, so with maxDepth 4 the files four levels down are
                // counted but their subfolders are never visited.
                if (depth < maxDepth)
                    foreach (var directory in Directory.EnumerateDirectories(current))
                        pending.Push((directory, depth + 1));
            }
            catch
            {
                // Lỗi quyền truy cập không ảnh hưởng danh sách.
            }
        }
        // Integer division rounds down; for example, 1536 bytes gives 1.
        return totalBytes / 1024;
    }

    /// <summary>Nhận diện ứng dụng có gỡ chuyên sâu. Chỉ dùng từ khóa chính thức theo hãng.</summary>
    public static TargetApp? MatchSpecializedApp(string displayName, string publisher)
    {
        // A product known to ProductIdentity takes precedence over keyword matching.
        if (ProductIdentity.Registered(displayName) is { } registered) return registered;
        // Keywords are tested in order against name plus publisher, and the first match wins; a
        // name containing both "AVG " and "Avast" returns Avg, because AVG is checked first.
        var text = displayName + " " + publisher;
        if (text.Contains("WPS Office", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("Kingsoft", StringComparison.OrdinalIgnoreCase))
            return TargetApp.WpsOffice;
        if (text.Contains("Cốc Cốc", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("CocCoc", StringComparison.OrdinalIgnoreCase))
            return TargetApp.CocCoc;
        if (text.Contains("McAfee", StringComparison.OrdinalIgnoreCase)) return TargetApp.McAfee;
        // The trailing space means AVG only matches when a space follows it.
        if (text.Contains("AVG ", StringComparison.OrdinalIgnoreCase) ||
            displayName.Equals("AVG", StringComparison.OrdinalIgnoreCase) ||
            publisher.Contains("AVG Technologies", StringComparison.OrdinalIgnoreCase))
            return TargetApp.Avg;
        if (text.Contains("360 Total Security", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("Qihoo", StringComparison.OrdinalIgnoreCase)) return TargetApp.Qihoo360;
        if (text.Contains("Trend Micro", StringComparison.OrdinalIgnoreCase))
            return TargetApp.TrendMicro;
        if (text.Contains("Bkav", StringComparison.OrdinalIgnoreCase)) return TargetApp.Bkav;
        if (text.Contains("Avast", StringComparison.OrdinalIgnoreCase)) return TargetApp.Avast;
        if (text.Contains("Avira", StringComparison.OrdinalIgnoreCase)) return TargetApp.Avira;
        if (text.Contains("ESET", StringComparison.OrdinalIgnoreCase)) return TargetApp.Eset;
        if (text.Contains("Huorong", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("火绒", StringComparison.OrdinalIgnoreCase)) return TargetApp.Huorong;
        return null;
    }
}

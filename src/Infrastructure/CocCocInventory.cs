/*
 * Finds Cốc Cốc's uninstall registrations and its leftover profile caches and shortcuts.
 * LegacyRegistrations checks four fixed uninstall keys. Candidates yields cache folders and the
 * given .lnk probes whose targets IsBrowserTarget accepts, and QuickLaunch supplies such probes.
 * CheckLocal aborts a scan with an IOException at any reparse point.
 */
using Synolin.Uninstaller.Domain.DeepScan;
using Synolin.Uninstaller.Domain.Models;
using Microsoft.Win32;
using System.IO;

namespace Synolin.Uninstaller.Infrastructure;

/// <summary>Phát hiện Cốc Cốc qua khóa gỡ cài đặt trong registry và các đường dẫn cố định của trình duyệt.</summary>
internal static class CocCocInventory
{
    internal static IEnumerable<InstalledProgram> LegacyRegistrations()
    {
        foreach (var item in new[]
        {
            (RegistryHive.CurrentUser, RegistryView.Default, "HKCU", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\CocCocBrowser"),
            (RegistryHive.CurrentUser, RegistryView.Default, "HKCU", @"Software\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\CocCocBrowser"),
            (RegistryHive.LocalMachine, RegistryView.Registry64, "HKLM", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\CocCocBrowser"),
            (RegistryHive.LocalMachine, RegistryView.Registry32, "HKLM", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\CocCocBrowser")
        })
        {
            var (hive, view, hiveName, sub) = item;
            using var root = RegistryKey.OpenBaseKey(hive, view);
            using var entry = root.OpenSubKey(sub);
            // The key is skipped when it is missing or when UninstallString is not a non-blank
            // string.
            if (entry?.GetValue("UninstallString") is not string uninstall || string.IsNullOrWhiteSpace(uninstall)) continue;
            // Only the 32-bit view adds a suffix to RegistryKeyPath, which keeps the two HKLM
            // entries with the same subkey apart.
            var thirtyTwo = view == RegistryView.Registry32 ? " (32-bit)" : "";
            yield return new InstalledProgram { RegistryHive = hive, RegistryViewKind = view, RegistrySubKey = sub, RegistryHiveName = hiveName, RegistryKeyPath = hiveName + "\\" + sub + thirtyTwo, DisplayName = "Cốc Cốc Browser", DisplayVersion = entry.GetValue("DisplayVersion") as string ?? "", UninstallString = uninstall, IsSystemComponent = true };
        }
    }
    internal static bool IsBrowserTarget(string target)
    {
        if (string.IsNullOrWhiteSpace(target) || !Path.IsPathFullyQualified(target)) return false;
        // GetFullPath collapses segments such as .. before the suffix test. The leading backslash
        // requires a folder named exactly CocCoc, so
        // C:\Apps\CocCoc\Browser\Application\browser.exe matches.
        var full = Path.GetFullPath(target);
        return full.EndsWith(@"\CocCoc\Browser\Application\browser.exe", StringComparison.OrdinalIgnoreCase)
            || full.EndsWith(@"\CocCoc\Browser\Application\coccoc.exe", StringComparison.OrdinalIgnoreCase);
    }
    internal static IEnumerable<LeftoverItem> Candidates(string local, IEnumerable<ShortcutProbeResult> links, List<string> profiles)
    {
        // Because this is an iterator, this check and every later one run when enumeration starts,
        // not at the call.
        if (!Path.IsPathFullyQualified(local)) throw new IOException("Không xác định được thư mục dữ liệu người dùng.");
        var userData = Path.Combine(local, @"CocCoc\Browser\User Data");
        if (Directory.Exists(userData))
        {
            CheckLocal(userData);
            foreach (var folder in Directory.EnumerateDirectories(userData))
            {
                var name = Path.GetFileName(folder);
                // Only Default and Profile followed by an integer, such as Profile 3, count;
                // name[8..] is the text after the eight-character prefix.
                if (name != "Default" && !(name.StartsWith("Profile ") && int.TryParse(name[8..], out _))) continue;
                // Profiles reach the caller's list during enumeration, so the list is complete
                // only after the sequence has been read fully.
                CheckLocal(folder); profiles.Add(folder);
                foreach (var cache in new[] { "Cache", "Code Cache", "GPUCache" }) { var target = Path.Combine(folder, cache); if (Directory.Exists(target)) { CheckLocal(target); yield return new LeftoverItem { Kind = LeftoverKind.Directory, PathOrKey = target, Confidence = LeftoverConfidence.Medium }; } }
            }
        }
        // Shortcuts come after the folders, so an IOException from CheckLocal ends the scan before
        // any shortcut is yielded.
        foreach (var link in links.DistinctBy(l => l.ShortcutPath, StringComparer.OrdinalIgnoreCase)) if (link.ShortcutPath.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) && IsBrowserTarget(link.TargetPath)) yield return new LeftoverItem { Kind = LeftoverKind.Shortcut, PathOrKey = link.ShortcutPath, Confidence = LeftoverConfidence.Medium };
    }
    /// <summary>
    /// Walks from path up to the drive root and throws at the first reparse point.
    /// </summary>
    static void CheckLocal(string path) { for (var i = new DirectoryInfo(path); i is not null; i = i.Parent) if (i.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new IOException("Bỏ qua liên kết: " + i.FullName); }
    internal static IEnumerable<ShortcutProbeResult> QuickLaunch()
    {
        var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        if (!Path.IsPathFullyQualified(roaming)) yield break;
        var folder = Path.Combine(roaming, @"Microsoft\Internet Explorer\Quick Launch");
        if (!Directory.Exists(folder)) yield break;
        CheckLocal(folder);
        // Each .lnk is paired with the target that ShortcutTargetResolver returns.
        foreach (var file in Directory.EnumerateFiles(folder, "*.lnk")) yield return new ShortcutProbeResult(file, ShortcutTargetResolver.ResolveTarget(file));
    }
}

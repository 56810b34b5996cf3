/*
 * Registry rule shared by the scanner and the cleaner: only a key below a hive's Software branch
 * may be deleted, and never Software itself, a shared vendor or Windows branch, or the Uninstall
 * and Run keys that hold other programs' entries.
 */
namespace Synolin.Uninstaller.Domain.DeepScan;

public static class SafeRegistryPolicy
{
    private static readonly string[] Hives = ["HKCU", "HKLM", "HKU", "HKCR", "HKEY_CURRENT_USER", "HKEY_LOCAL_MACHINE", "HKEY_USERS"];

    private static readonly string[] ProtectedKeys =
    [
        @"Software\Classes", @"Software\Policies", @"Software\Microsoft", @"Software\Microsoft\Windows",
        @"Software\Microsoft\Windows\CurrentVersion", @"Software\Microsoft\Windows\CurrentVersion\Uninstall",
        @"Software\Microsoft\Windows\CurrentVersion\Run", @"Software\Microsoft\Windows\CurrentVersion\RunOnce",
        @"Software\WOW6432Node", @"Software\WOW6432Node\Microsoft", @"Software\WOW6432Node\Microsoft\Windows",
        @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion",
        @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
        @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run"
    ];

    public static bool IsSafeToDeleteRegistryKey(string? fullPath)
    {
        var parts = fullPath?.Split('\\', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) ?? [];
        if (parts.Length < 3 || !Hives.Contains(parts[0], StringComparer.OrdinalIgnoreCase) ||
            !parts[1].Equals("Software", StringComparison.OrdinalIgnoreCase)) return false;
        return !ProtectedKeys.Contains(string.Join('\\', parts[1..]), StringComparer.OrdinalIgnoreCase);
    }
}

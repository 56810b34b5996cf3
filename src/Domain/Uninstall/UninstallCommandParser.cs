/*
 * Splits a registry uninstall string into a program file name and arguments. Windows Installer
 * entries are rewritten as msiexec.exe /X with the braced product GUID, taken from the string or
 * else from the registry key name. Other strings are split at the first quoted path, then after
 * the first .exe, and finally at the first space.
 */
using System.Text.RegularExpressions;

namespace Synolin.Uninstaller.Domain.Uninstall;

public record ParsedUninstallCommand(string FileName, string Arguments, bool IsMsi, string? ProductCode);

public static partial class UninstallCommandParser
{
    /// <summary>
    /// Only braced GUIDs in 8-4-4-4-12 hexadecimal form match; bare GUIDs are not recognized.
    /// </summary>
    [GeneratedRegex(@"\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\}")] private static partial Regex GuidRegex();

    public static ParsedUninstallCommand? Parse(string? uninstallString, bool isWindowsInstaller = false, string? registryKeyName = null)
    {
        var value = uninstallString?.Trim() ?? string.Empty;
        // An empty command on a Windows Installer entry falls back to the product code in the key name.
        if (string.IsNullOrWhiteSpace(value) && isWindowsInstaller && !string.IsNullOrWhiteSpace(registryKeyName))
        {
            var registryGuid = GuidRegex().Match(registryKeyName);
            if (registryGuid.Success)
                return new("msiexec.exe", $"/X {registryGuid.Value}", true, registryGuid.Value);
        }
        if (string.IsNullOrWhiteSpace(value)) return null;
        // This flag is true whenever the text mentions msiexec in any case, so such strings take
        // the MSI path even without the installer flag.
        var lower = value.Contains("msiexec", StringComparison.OrdinalIgnoreCase);
        if (isWindowsInstaller || lower)
        {
            var match = GuidRegex().Match(value);
            // Some messy registry entries (like Microsoft Update KB entries) specify WindowsInstaller=1
            // but don't contain the GUID in the UninstallString itself. Fall back to the registry key name.
            if (!match.Success && !string.IsNullOrWhiteSpace(registryKeyName))
                match = GuidRegex().Match(registryKeyName);
                
            // A found GUID always yields /X, whatever the original arguments were; without one,
            // the string falls through to ordinary splitting.
            if (match.Success) return new("msiexec.exe", $"/X {match.Value}", true, match.Value);
        }
        // Prefer a complete quoted program path before falling back to whitespace splitting.
        // This correctly handles paths such as "C:\Program Files\AnyDesk\AnyDesk.exe" /S.
        if (value.StartsWith('"'))
        {
            var quoteEnd = value.IndexOf('"', 1);
            // Requiring quoteEnd above 1 rejects an empty quoted name, and an unterminated quote
            // gives -1; both fall through.
            if (quoteEnd > 1)
            {
                var quotedPath = value.Substring(1, quoteEnd - 1).Trim();
                var quotedArguments = quoteEnd + 1 < value.Length ? value.Substring(quoteEnd + 1).Trim() : string.Empty;
                return new(quotedPath, quotedArguments, false, null);
            }
        }

        // For an unquoted uninstaller, take everything up to a complete .exe path as the
        // file name so that a path containing spaces is not split into path and arguments.
        var exeIndex = value.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        if (exeIndex > 0)
        {
            var end = exeIndex + 4;
            if (end == value.Length || char.IsWhiteSpace(value[end]))
            {
                var exePath = value[..end].Trim();
                var exeArguments = end < value.Length ? value[end..].Trim() : string.Empty;
                return new(exePath, exeArguments, false, null);
            }
        }

        var separator = value.IndexOf(' ');
        return separator < 0 ? new(value, string.Empty, false, null) : new(value[..separator].Trim(), value[(separator + 1)..].Trim(), false, null);
    }
}

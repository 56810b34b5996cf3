/*
 * Path rules shared by the scanner, the cleaner and the repositories. NormalizePath expands
 * variables, strips quotes and trailing separators and gives an empty string for anything not
 * fully qualified. IsSubPathOf is true only for a path strictly inside another. A folder is safe to
 * delete unless it is a drive root, a system or shared root (or holds one), lies under Windows, or
 * bears a shared container name; with an app name, a folder sitting directly in such a root must
 * also carry a word of that name. ExtractExecutablePathFromCommand takes the program path out of a
 * command line or an icon reference.
 */
using System.Globalization;

namespace Synolin.Uninstaller.Domain.DeepScan;

public static class SafePathPolicy
{
    private static readonly string[] SharedNames =
    [
        "Common Files", "Microsoft", "Microsoft Shared", "WindowsApps", "Package Cache", "Packages", "Temp"
    ];

    private static readonly string WindowsFolder = NormalizePath(Environment.GetFolderPath(Environment.SpecialFolder.Windows));

    private static readonly string[] ProtectedRoots = new[]
        {
            Environment.SpecialFolder.Windows, Environment.SpecialFolder.ProgramFiles,
            Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.CommonProgramFiles,
            Environment.SpecialFolder.CommonProgramFilesX86, Environment.SpecialFolder.CommonApplicationData,
            Environment.SpecialFolder.UserProfile, Environment.SpecialFolder.ApplicationData,
            Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.Desktop,
            Environment.SpecialFolder.MyDocuments, Environment.SpecialFolder.CommonDesktopDirectory,
            Environment.SpecialFolder.StartMenu, Environment.SpecialFolder.CommonStartMenu,
            Environment.SpecialFolder.Programs, Environment.SpecialFolder.CommonPrograms
        }
        .Select(Environment.GetFolderPath)
        .Append(Path.GetTempPath())
        .Append(Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)) ?? string.Empty)
        .Append(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs"))
        .Select(NormalizePath)
        .Where(path => path.Length > 0)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToArray();

    public static string NormalizePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return string.Empty;
        var text = Environment.ExpandEnvironmentVariables(path.Trim().Trim('"').Trim());
        if (!Path.IsPathFullyQualified(text)) return string.Empty;
        try
        {
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(text));
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return string.Empty;
        }
    }

    public static bool IsSubPathOf(string? path, string? parent)
    {
        var child = NormalizePath(path);
        var root = NormalizePath(parent);
        return child.Length > 0 && root.Length > 0 && child.Length > root.Length &&
               child.StartsWith(root, StringComparison.OrdinalIgnoreCase) &&
               (Path.EndsInDirectorySeparator(root) || child[root.Length] == Path.DirectorySeparatorChar ||
                child[root.Length] == Path.AltDirectorySeparatorChar);
    }

    public static bool IsSafeToDeleteDirectory(string? path, string? appName = null)
    {
        var full = NormalizePath(path);
        var name = Path.GetFileName(full);
        var parent = Path.GetDirectoryName(full);
        if (full.Length == 0 || string.IsNullOrEmpty(name) || parent is null) return false;
        if (ProtectedRoots.Any(root => root.Equals(full, StringComparison.OrdinalIgnoreCase) || IsSubPathOf(root, full)))
            return false;
        if (WindowsFolder.Length > 0 && IsSubPathOf(full, WindowsFolder)) return false;
        if (SharedNames.Contains(name, StringComparer.OrdinalIgnoreCase)) return false;
        if (string.IsNullOrWhiteSpace(appName)) return true;
        var parentPath = NormalizePath(parent);
        var parentIsRoot = parentPath == NormalizePath(Path.GetPathRoot(full)) ||
                           ProtectedRoots.Contains(parentPath, StringComparer.OrdinalIgnoreCase);
        return !parentIsRoot || appName.Split([' ', '-', '_', '.', '(', ')', ','], StringSplitOptions.RemoveEmptyEntries)
            .Where(word => word.Length >= 3)
            .Any(word => CultureInfo.InvariantCulture.CompareInfo.IndexOf(name, word,
                CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0);
    }

    /// <summary>
    /// A quoted command gives the quoted text. An unquoted one is cut at the first space, or with
    /// allowBarePathWithSpaces just after the first ".exe". A trailing ",index" of an icon reference
    /// is dropped, and a result that is not fully qualified gives null.
    /// </summary>
    public static string? ExtractExecutablePathFromCommand(string? command, bool allowBarePathWithSpaces = false)
    {
        if (string.IsNullOrWhiteSpace(command)) return null;
        var text = Environment.ExpandEnvironmentVariables(command.Trim());
        string path;
        if (text.StartsWith('"'))
        {
            var end = text.IndexOf('"', 1);
            path = end < 0 ? text[1..] : text[1..end];
        }
        else
        {
            var exe = text.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            path = allowBarePathWithSpaces && exe > 0 ? text[..(exe + 4)] : text.Split(' ', 2)[0];
        }
        var comma = path.LastIndexOf(',');
        if (comma > 0 && int.TryParse(path[(comma + 1)..], out _)) path = path[..comma];
        path = path.Trim();
        return Path.IsPathFullyQualified(path) ? path : null;
    }
}

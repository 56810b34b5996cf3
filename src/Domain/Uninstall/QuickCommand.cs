/*
 * Picks one command for a quick uninstall, plus a flag saying whether it runs silently, by
 * choosing between the parsed normal and quiet uninstall strings.
 */
using Synolin.Uninstaller.Domain.Models;

namespace Synolin.Uninstaller.Domain.Uninstall;

public record QuickCommand(ParsedUninstallCommand Command, bool Quiet)
{
    public static QuickCommand? Resolve(InstalledProgram app, bool preferQuiet)
    {
        // System components get no quick command.
        if (app.IsSystemComponent)
            return null;

        var registryKeyName = Path.GetFileName(app.RegistrySubKey);

        var normal = UninstallCommandParser.Parse(app.UninstallString, app.IsWindowsInstaller, registryKeyName);
        var quiet = UninstallCommandParser.Parse(app.QuietUninstallString);
        // With quiet preferred, an MSI command gets flags appended, e.g. "/X {GUID}" becomes "/X
        // {GUID} /qn /norestart".
        if (preferQuiet && normal?.IsMsi == true)
            return new(normal with { Arguments = $"{normal.Arguments} /qn /norestart" }, true);
        // The quiet string is used only as a fully qualified local .exe path, not a UNC path;
        // failing that, the normal command runs non-quiet, or null results.
        if ((preferQuiet || normal is null) && quiet is { IsMsi: false } && Path.IsPathFullyQualified(quiet.FileName) && !quiet.FileName.StartsWith(@"\\") && quiet.FileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            return new(quiet, true);
        return normal is null ? null : new(normal, false);
    }
}

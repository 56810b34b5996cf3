/*
 * Gathers, per product, what a user should look at beyond what its cleaner detects: folders named
 * after the product directly under the usual app roots, and Run values, services and scheduled
 * tasks whose program lies in such a folder. Additional drops the folders already shown elsewhere
 * and returns the labels left.
 */
using Synolin.Uninstaller.Domain.Models;

namespace Synolin.Uninstaller.Domain.DeepScan;

public static class ProductReview
{
    public static Dictionary<TargetApp, ReviewEntry[]> Read(IScanEnvironment env, CancellationToken ct)
    {
        var found = new List<(TargetApp App, ReviewEntry Entry)>();
        foreach (var root in new[] { env.LocalAppData, env.RoamingAppData, env.ProgramData, env.ProgramFiles, env.ProgramFilesX86 }
                     .Where(root => !string.IsNullOrWhiteSpace(root)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            ct.ThrowIfCancellationRequested();
            foreach (var folder in env.GetSubDirectories(root))
                if (ProductIdentity.Folder(Path.GetFileName(folder)) is { } app)
                    found.Add((app, new ReviewEntry(folder, folder)));
        }
        ct.ThrowIfCancellationRequested();
        foreach (var value in env.GetRunValues())
            if (Owner(value.Command) is { } app) found.Add((app, new ReviewEntry($"Khởi động: {value.ValueName}")));
        foreach (var service in env.GetNonSystemServices())
            if (Owner(service.ImagePath) is { } app) found.Add((app, new ReviewEntry($"Dịch vụ: {service.Name}")));
        foreach (var task in env.GetScheduledTasks())
            if (Owner(task.ExecutePath) is { } app) found.Add((app, new ReviewEntry($"Tác vụ: {task.TaskName}")));
        return found.GroupBy(item => item.App).ToDictionary(group => group.Key, group => group.Select(item => item.Entry).Distinct().ToArray());
    }

    /// <summary>
    /// An entry whose path equals or lies under a known path is left out; entries without a path
    /// always stay.
    /// </summary>
    public static string[] Additional(ReviewEntry[] entries, IEnumerable<string> knownPaths)
    {
        var known = knownPaths.ToArray();
        return entries
            .Where(entry => entry.Path is null || !known.Any(path =>
                path.Equals(entry.Path, StringComparison.OrdinalIgnoreCase) || SafePathPolicy.IsSubPathOf(entry.Path, path)))
            .Select(entry => entry.Label)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// The product whose folder name appears among the folders of the command's program.
    /// </summary>
    private static TargetApp? Owner(string command)
    {
        var program = SafePathPolicy.ExtractExecutablePathFromCommand(command, true);
        return program is null ? null : Path.GetDirectoryName(program)?
            .Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries)
            .Select(ProductIdentity.Folder)
            .FirstOrDefault(app => app is not null);
    }
}

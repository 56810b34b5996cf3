/*
 * Walks every directory under each given drive root using an explicit stack, collecting folders
 * whose names identify a target product and counting visited and skipped directories per root.
 * Reparse points, offline folders, the recovery store folder and the recycle bin are not entered.
 * Access errors are absorbed per directory instead of ending the walk. Cancellation is checked at
 * each directory and each child, and it throws out of Scan with no partial result.
 */
using Synolin.Uninstaller.Domain;
using Synolin.Uninstaller.Domain.Models;
using System.IO;
using System.Collections.Concurrent;
using System.Collections.Frozen;

namespace Synolin.Uninstaller.Infrastructure;

public static class ProductVolumeScanner {
    /// <summary>
    /// Lists fixed and removable drive roots, dropping names that differ only by case.
    /// </summary>
    public static string[] Roots() => DriveInfo.GetDrives()
        .Where(d=>d.DriveType is DriveType.Fixed or DriveType.Removable)
        .Select(d=>d.Name).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    public static ProductScanResult Scan(
        IEnumerable<string> roots,
        CancellationToken token,
        IProgress<string>? progress=null)
    {
        var found=new Dictionary<TargetApp,HashSet<string>>();
        var volumes=new List<VolumeScanResult>();
        foreach(var root in roots.Distinct(StringComparer.OrdinalIgnoreCase)) {
            token.ThrowIfCancellationRequested();
            int skipped=0, visited=0;
            string? lastError=null;
            var pending=new Stack<DirectoryInfo>();
            pending.Push(new DirectoryInfo(root));
            progress?.Report($"Đang quét {root}");
            while(pending.TryPop(out var dir)) {
                token.ThrowIfCancellationRequested();
                try {
                    if((File.GetAttributes(dir.FullName) &
                        (FileAttributes.ReparsePoint|FileAttributes.Offline))!=0
                        ||
                        dir.Name.Equals("SynolinUninstaller.Recovery",StringComparison.OrdinalIgnoreCase)
                        || dir.Name.Equals("$Recycle.Bin",StringComparison.OrdinalIgnoreCase))
                    {
                        skipped++;
                        continue;
                    }
                    if((++visited)%4096==0)
                        progress?.Report($"{root} · {visited:N0} thư mục");
                    // A match does not stop the descent, so nested product folders are recorded
                    // too, and the case-insensitive set drops duplicates.
                    if(ProductIdentity.Folder(dir.Name) is {} app) {
                        if(!found.TryGetValue(app,out var set))
                            found[app]=set=new(StringComparer.OrdinalIgnoreCase);
                        set.Add(dir.FullName);
                    }
                    foreach (var child in dir.EnumerateDirectories()) {
                        token.ThrowIfCancellationRequested();
                        pending.Push(child);
                    }
                } catch(Exception e) when(e is IOException or UnauthorizedAccessException or System.Security.SecurityException) {
                    // If enumeration fails after the directory was already counted, it counts as
                    // both visited and skipped. Only the first error message per root is kept.
                    skipped++; lastError??=e.Message;
                }
            }
            volumes.Add(new(root,visited,skipped,lastError));
        }
        // Each set becomes a sorted array. Products with no match get no key.
        return new(found.ToDictionary(p=>p.Key,p=>p.Value.Order(StringComparer.OrdinalIgnoreCase).ToArray()),volumes.ToArray());
    }
}

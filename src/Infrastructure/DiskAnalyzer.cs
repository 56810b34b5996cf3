/*
 * Walks a directory tree without recursion and adds file sizes into per-category and
 * per-top-level-folder totals. It also collects files in the "Tệp tạm" category that DiskRules
 * allows to be archived. Scan keeps a stack of (path, category, drive) entries: a child folder
 * inherits its parent's category unless DiskRules.Classify gives another, and becomes its own
 * drive key only when its parent is the root. Reparse points and offline entries are counted as
 * skipped and never followed. Archive rechecks a candidate from an earlier Scan against the file
 * on disk before handing it to RecoveryVault.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Synolin.Uninstaller.Domain.Models;

namespace Synolin.Uninstaller.Infrastructure;

public sealed class DiskAnalyzer
{
    private readonly DiskRules rules;
    private readonly RecoveryVault vault;

    public DiskAnalyzer(DiskRules rules, RecoveryVault vault)
    {
        this.rules = rules;
        this.vault = vault;
    }

    /// <summary>
    /// Turns a totals map into sections sorted largest first; an empty map gives an empty array.
    /// </summary>
    private static DiskSection[] ToSections(
        Dictionary<string, Total> source) =>
        source.Select(pair => new DiskSection(pair.Key,
                pair.Value.Bytes, pair.Value.Files))
            .OrderByDescending(s => s.Bytes).ToArray();

    public DiskSummary Scan(string root,
        CancellationToken token,
        IProgress<int>? progress = null)
    {
        var categories = new Dictionary<string, Total>();
        // Category names match exactly, while drive keys, which are folder paths, match ignoring
        // case.
        var drives = new Dictionary<string, Total>(StringComparer.OrdinalIgnoreCase);
        var candidates = new List<TempCandidate>();
        int skipped = 0, files = 0;
        string? firstError = null;
        // One timestamp for the whole scan, so CanArchive judges every candidate against the same
        // moment.
        var now = DateTime.UtcNow;
        var stack = new Stack<(string Path, string Category, string Drive)>();
        // The root gets "Khác" as its fallback category and is its own drive key, so files placed
        // directly in the root are totalled under the root path.
        stack.Push((root, rules.Classify(root, "Khác"), root));
        while (stack.TryPop(out var item))
        {
            // Cancellation is checked per folder and per entry, so a cancelled scan throws
            // OperationCanceledException instead of returning partial totals.
            token.ThrowIfCancellationRequested();
            try
            {
                var dir = new DirectoryInfo(item.Path);
                if (!dir.Exists)
                    throw new DirectoryNotFoundException(
                        $"Không tìm thấy hoặc không truy cập được {item.Path}.");
                if (dir.Attributes.HasFlag(FileAttributes.ReparsePoint))
                {
                    // The scan refuses a root that is itself a link, with an IOException.
                    if (item.Path == root) throw new IOException("Không quét liên kết: " + root);
                    skipped++;
                    continue;
                }
                foreach (var entry in dir.EnumerateFileSystemInfos())
                {
                    token.ThrowIfCancellationRequested();
                    if ((entry.Attributes &
                        (FileAttributes.ReparsePoint | FileAttributes.Offline)) != 0)
                    {
                        skipped++;
                        continue;
                    }
                    // Direct children of the root become their own drive key; deeper folders keep
                    // the key of their top-level ancestor. For example, with root C:\Data, the
                    // file C:\Data\A\B\f.txt is totalled under C:\Data\A.
                    if (entry is DirectoryInfo child)
                        stack.Push((child.FullName,
                            rules.Classify(child.FullName, item.Category),
                            item.Path == root ? child.FullName : item.Drive));
                    else
                    {
                        var file = (FileInfo)entry;
                        // Totals are created on the first file, so a category or drive with no
                        // files never appears in the result.
                        var total = categories.TryGetValue(item.Category, out var c) ? c
                            : categories[item.Category] = new Total();
                        var drive = drives.TryGetValue(item.Drive, out var d) ? d
                            : drives[item.Drive] = new Total();
                        total.Add(file.Length);
                        drive.Add(file.Length);
                        // Reports the running count every 5000 files (5000, 10000, …); a scan with
                        // fewer files reports nothing.
                        if (++files % 5000 == 0) progress?.Report(files);
                        if (item.Category == "Tệp tạm")
                        {
                            var candidate = new TempCandidate(file.FullName, file.Length,
                                file.LastWriteTimeUtc);
                            if (rules.CanArchive(candidate, now)) candidates.Add(candidate);
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A failure to read the root goes to the caller; an unreadable deeper folder is
                // counted as skipped, and only the first error message is kept for the summary.
                if (item.Path == root) throw;
                skipped++;
                firstError ??= ex.Message;
            }
        }
        return new DiskSummary(ToSections(categories), ToSections(drives),
            candidates.OrderByDescending(c => c.Bytes).ToArray(), skipped, firstError);
    }

    /// <summary>
    /// Refuses the candidate unless it still passes CanArchive now and the file is not read-only,
    /// system or a reparse point. The file must also have the same length and write time as when it
    /// was scanned.
    /// </summary>
    public void Archive(TempCandidate candidate, string session)
    {
        var expected = new FileInfo(candidate.Path);
        if (!rules.CanArchive(candidate, DateTime.UtcNow) || !expected.Exists
            || expected.Length != candidate.Bytes
            || expected.LastWriteTimeUtc != candidate.ModifiedUtc
            || (expected.Attributes &
                (FileAttributes.ReadOnly | FileAttributes.System | FileAttributes.ReparsePoint)) != 0)
            throw new IOException("Tệp đã thay đổi hoặc được bảo vệ: " + candidate.Path);
        // The file is held open with only FileShare.Delete while the vault archives it, which
        // blocks other openers but still allows a move or delete; the using covers only the vault
        // call.
        using (File.Open(expected.FullName, FileMode.Open, FileAccess.Read, FileShare.Delete))
        vault.Archive(session, "Tệp tạm", expected.FullName, false, expected.Length);
    }

    /// <summary>
    /// Mutable class, so the instance stored in a dictionary is updated in place by Add.
    /// </summary>
    private sealed class Total
    {
        public long Bytes;
        public int Files;
        public void Add(long bytes) { Bytes += bytes; Files++; }
    }
}

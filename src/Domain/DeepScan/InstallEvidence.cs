/*
 * Flags leftovers whose paths some install trace for the given product logged as added. It gathers
 * those paths into one set, then checks each folder, file or shortcut leftover against it.
 */
using Synolin.Uninstaller.Domain.Models;

namespace Synolin.Uninstaller.Domain.DeepScan;

public static class InstallEvidence
{
    public static void Annotate(string productId, IEnumerable<InstallTrace> traces, IEnumerable<LeftoverItem> leftovers)
    {
        // A blank or whitespace id returns at once, leaving every flag as it was.
        if (string.IsNullOrWhiteSpace(productId))
        {
            return;
        }

        // The set compares ordinally ignoring case, so "C:\App" matches "c:\app". Paths are not
        // normalised, so a trailing separator breaks a match.
        var recordedPaths = traces
            .Where(trace => trace.Matches(productId))
            .SelectMany(trace => trace.Changes)
            .Where(change => change.Action == "Đã thêm" && change.Kind is "Thư mục" or "Tệp" or "Lối tắt")
            .Select(change => change.Path)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var leftover in leftovers)
        {
            // Registry, service and task leftovers keep their flag. For the three file kinds, a
            // miss overwrites an earlier true with false.
            if (leftover.Kind is LeftoverKind.Directory or LeftoverKind.File or LeftoverKind.Shortcut)
            {
                leftover.RecordedDuringInstall = recordedPaths.Contains(leftover.PathOrKey);
            }
        }
    }
}

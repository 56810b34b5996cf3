/*
 * Records trace points for an install folder, every registry uninstall entry, known shortcuts and
 * Run values, so two captures can be compared. Files lazily yields the folder and its contents
 * after refusing unsafe roots, giving each file a length:ticks fingerprint. Capture adds hashed
 * registry, shortcut and startup points and keeps one point per kind and path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Synolin.Uninstaller.Domain.DeepScan;
using Synolin.Uninstaller.Domain.Models;

namespace Synolin.Uninstaller.Infrastructure;

public sealed class InstallSnapshotReader
{
    public static IEnumerable<TracePoint> Files(string folder)
    {
        // As an iterator, nothing is checked until enumeration starts; an empty path yields
        // nothing.
        if (folder.Length == 0) yield break;
        // Relative, UNC and drive-root paths are refused; for C:\, the path root equals the
        // trimmed path.
        if (!Path.IsPathFullyQualified(folder) || folder.StartsWith(@"\\") ||
            Path.GetPathRoot(folder) == Path.TrimEndingDirectorySeparator(folder))
            throw new IOException("Hãy chọn thư mục riêng của ứng dụng.");
        // The folder and each existing ancestor are checked, so a link anywhere on the path stops
        // the trace.
        for (var directory = new DirectoryInfo(folder); directory != null; directory = directory.Parent)
            if (directory.Exists && directory.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new IOException("Không theo dõi liên kết " + directory.FullName + ".");
        if (File.Exists(folder))
            throw new IOException("Đường dẫn phải là thư mục.");
        // A folder that does not exist yields nothing.
        if (!Directory.Exists(folder)) yield break;
        yield return new TracePoint("Thư mục", folder, "1");
        // Access errors end the enumeration with an exception instead of being skipped; reparse
        // points are left out, not followed.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = false,
            AttributesToSkip = FileAttributes.ReparsePoint
        };
        int count = 0;
        foreach (var entry in new DirectoryInfo(folder).EnumerateFileSystemInfos("*", options))
        {
            // The 200,001st entry throws after the first 200,000 have already been yielded to the
            // caller.
            if (++count > 200_000)
                throw new IOException("Thư mục có hơn 200.000 mục. Hãy chọn thư mục nhỏ hơn.");
            // A change in a file's length or write time changes its value; folders always carry
            // "1", so only their appearance or disappearance shows.
            yield return entry is FileInfo file
                ? new TracePoint("Tệp", file.FullName, $"{file.Length}:{file.LastWriteTimeUtc.Ticks}")
                : new TracePoint("Thư mục", entry.FullName, "1");
        }
    }

    /// <summary>
    /// Uppercase hex SHA-256 of the UTF-8 text.
    /// </summary>
    private static string Digest(string value) => Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    public InstallSnapshot Capture(string folder)
    {
        // Local time, not UTC.
        var time = DateTime.Now;
        var points = Files(folder).ToList();
        // Registry giúp phát hiện hoàn toàn mục mới hoặc mục cũ bị đổi trong bản cài.
        var environment = new WindowsScanEnvironment(new RegistryManager(), new FileSystemManager());
        // Includes system entries and keeps duplicates, so each physical entry appears; registry
        // read errors propagate.
        foreach (var program in new InstalledProgramsRepository().LoadAll(true, true))
            points.Add(new TracePoint("Registry", program.RegistryKeyPath,
                // DisplayName có thể đổi khi tự cập nhật mà không tạo dòng gỡ mới.
                Digest($"{program.DisplayName}|{program.DisplayVersion}|{program.InstallLocation}|{program.UninstallString}"),
                program.Id, program.DisplayName));
        foreach (var shortcut in environment.GetKnownShortcuts())
            points.Add(new TracePoint("Lối tắt", shortcut.ShortcutPath,
                Digest(shortcut.TargetPath ?? "")));
        foreach (var startup in environment.GetRunValues())
            points.Add(new TracePoint("Khởi động", $"{startup.Hive} ({startup.View})\\{startup.SubKey}\\{startup.ValueName}",
                Digest(startup.Command)));
        // For points with the same kind and path, compared ignoring case, the first is kept.
        return new InstallSnapshot(time, points.DistinctBy(p => p.Kind + "\0" + p.Path,
            StringComparer.OrdinalIgnoreCase).ToArray());
    }
}

/*
 * Deletes files, folders and shortcuts on a best-effort basis. Delete methods return true when the
 * target is gone or was never there, and false after falling back to a delete-at-restart request.
 * File system exceptions are swallowed rather than thrown. Folder deletion retries with a pause
 * before scheduling; file deletion clears attributes once and schedules on any failure.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace Synolin.Uninstaller.Infrastructure;

/// <summary>
/// Xử lý thao tác trên tệp tin và thư mục của Windows.
/// </summary>
public class FileSystemManager : IFileSystemManager
{
    /// <summary>
    /// With a null destination, MoveFileEx and this flag register the path for deletion at the next
    /// restart.
    /// </summary>
    private const uint MOVEFILE_DELAY_UNTIL_REBOOT = 0x00000004;

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool MoveFileEx(string lpExistingFileName, string? lpNewFileName,
                                         uint dwFlags);

    /// <summary>Kiểm tra tồn tại thư mục.</summary>
    public bool DirectoryExists(string path) => Directory.Exists(path);

    /// <summary>Kiểm tra tồn tại tệp tin.</summary>
    public bool FileExists(string path) => File.Exists(path);

    /// <summary>Xóa thư mục đệ quy/cưỡng chế.</summary>
    public bool DeleteDirectory(string path, bool recursive = true, int maxRetries = 3)
    {
        // A folder that does not exist counts as already deleted.
        if (!Directory.Exists(path)) return true;

        // A maxRetries of zero or less skips the loop, and the result is just whether the folder
        // has since disappeared.
        for (int i = 1; i <= maxRetries; i++)
        {
            try
            {
                Directory.Delete(path, recursive);
                return true;
            }
            catch (IOException)
            {
                if (i == maxRetries)
                {
                    // Only the last attempt hands the folder to the restart queue; with the
                    // default 3 attempts that happens after two 500 ms waits.
                    ScheduleDeleteOnReboot(path); // Bị khóa -> schedule xóa lúc reboot
                    return false;
                }
                Thread.Sleep(500);
            }
            catch (UnauthorizedAccessException)
            {
                // Gỡ bỏ thuộc tính read-only
                try
                {
                    var dirInfo = new DirectoryInfo(path);
                    // Attributes are reset on the folder and all its descendants to clear
                    // read-only flags that make Directory.Delete fail. Errors here are ignored,
                    // and the next attempt decides the outcome.
                    dirInfo.Attributes = FileAttributes.Normal;
                    foreach (var subItem in dirInfo.GetFileSystemInfos("*", SearchOption.AllDirectories))
                    {
                        subItem.Attributes = FileAttributes.Normal;
                    }
                }
                catch {}

                if (i == maxRetries)
                {
                    ScheduleDeleteOnReboot(path);
                    return false;
                }
                Thread.Sleep(500);
            }
            catch
            {
                // Any other exception gives up at once and does not schedule a restart delete.
                return false;
            }
        }

        return !Directory.Exists(path);
    }

    /// <summary>Xóa tệp tin.</summary>
    public bool DeleteFile(string path)
    {
        if (!File.Exists(path)) return true;

        try
        {
            // Attributes are reset first so a read-only file can still be deleted.
            File.SetAttributes(path, FileAttributes.Normal);
            File.Delete(path);
            return true;
        }
        catch
        {
            // Any failure, including access denied, schedules the file for deletion at restart and
            // reports false.
            ScheduleDeleteOnReboot(path);
            return false;
        }
    }

    /// <summary>Lên lịch xóa khi máy khởi động lại.</summary>
    public bool ScheduleDeleteOnReboot(string path)
    {
        try
        {
            // A folder is deleted at restart only when empty, so its contents are queued first,
            // deepest entries before their parents. Returns the Win32 result for the path itself;
            // false means the request was not registered.
            if (Directory.Exists(path))
                foreach (var entry in Directory.EnumerateFileSystemEntries(path, "*", SearchOption.AllDirectories).Reverse())
                    MoveFileEx(entry, null, MOVEFILE_DELAY_UNTIL_REBOOT);
            return MoveFileEx(path, null, MOVEFILE_DELAY_UNTIL_REBOOT);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Xóa lối tắt (shortcut).</summary>
    public void DeleteShortcuts(string searchPattern)
    {
        // Searches the current-user and all-users Desktop and Start Menu plus the user's Quick
        // Launch folder; an empty path from GetFolderPath fails the Exists check below.
        string[] locations = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "Microsoft\\Internet Explorer\\Quick Launch")
        };

        foreach (var location in locations)
        {
            if (Directory.Exists(location))
            {
                try
                {
                    // The wildcard pattern is applied in every subfolder; a search error abandons
                    // only the current location.
                    foreach (var file in Directory.GetFiles(location, searchPattern,
                        SearchOption.AllDirectories))
                    {
                        DeleteFile(file);
                    }
                }
                catch {}
            }
        }
    }

    /// <summary>Tìm tệp tin đệ quy.</summary>
    public string? FindFileRecursively(string rootPath, string fileName)
    {
        if (!Directory.Exists(rootPath)) return null;
        try
        {
            // Returns the first match in enumeration order, or null when there is none or the
            // search throws.
            return Directory.GetFiles(rootPath, fileName, SearchOption.AllDirectories)
                .FirstOrDefault();
        }
        catch
        {
            return null;
        }
    }
}

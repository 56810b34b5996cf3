/*
 * Contract for file probes, deletion with a retry count, deletion at reboot, shortcut removal by
 * wildcard pattern, and a recursive file search with a nullable result.
 */
namespace Synolin.Uninstaller.Infrastructure
{
    public interface IFileSystemManager
    {
        bool DirectoryExists(string path);
        bool FileExists(string path);
        bool DeleteDirectory(string path, bool recursive = true, int maxRetries = 3);
        bool DeleteFile(string path);
        bool ScheduleDeleteOnReboot(string path);
        void DeleteShortcuts(string searchPattern);
        string? FindFileRecursively(string rootPath, string fileName);
    }
}

/*
 * Removes one app's leftover items kind by kind and counts each result into a summary tagged with
 * a new session id. Services and scheduled tasks are removed through system tools via the process
 * runner. Registry keys and values are first backed up to the recovery vault and are deleted only
 * if that backup succeeded. Files, directories and shortcuts are moved into the vault instead of
 * being deleted. A separate static helper closes processes whose executable lies inside a given
 * folder.
 */
using Synolin.Uninstaller.Domain.DeepScan;
using System.Diagnostics;

namespace Synolin.Uninstaller.Infrastructure;

public record LeftoverDeleteSummary(int DeletedCount, int ScheduledRebootCount, int FailedCount, string Session);

public class LeftoverCleanerService
{
    private readonly IRegistryManager _registryManager;
    private readonly RecoveryVault _vault;
    private readonly IProcessRunner _processRunner;

    public LeftoverCleanerService(IRegistryManager registryManager, RecoveryVault vault, IProcessRunner processRunner)
    {
        _registryManager = registryManager;
        _vault = vault;
        _processRunner = processRunner;
    }

    public async Task<LeftoverDeleteSummary> DeleteAsync(string appName, IEnumerable<LeftoverItem> items, IProgress<string>? logger = null)
    {
        int deleted = 0;
        int scheduled = 0;
        int failed = 0;
        // The "N" format gives 32 hex digits with no hyphens. The same id goes to every vault call
        // in this run and is returned in the summary, which ties all archived items to this call.
        var session = Guid.NewGuid().ToString("N");

        foreach (var item in items)
        {
            switch (item.Kind)
            {
                case LeftoverKind.Service:
                    // The result of the stop is ignored, for example when the service is already
                    // stopped. Only the exit code of the delete decides whether the item is
                    // counted as deleted or failed.
                    await _processRunner.RunAsync("sc.exe", $"stop \"{item.PathOrKey}\"", timeoutMs: 10000);
                    var res = await _processRunner.RunAsync("sc.exe", $"delete \"{item.PathOrKey}\"", timeoutMs: 10000);
                    if (res.ExitCode == 0) { deleted++; logger?.Report($"Đã xóa dịch vụ: {item.PathOrKey}"); }
                    else { failed++; logger?.Report($"Không xóa được dịch vụ {item.PathOrKey}: {res.Error}"); }
                    break;

                case LeftoverKind.ScheduledTask:
                    // /F removes the task without asking for confirmation, so the call does not
                    // wait on a prompt.
                    var resTask = await _processRunner.RunAsync("schtasks.exe", $"/Delete /TN \"{item.PathOrKey}\" /F", timeoutMs: 10000);
                    if (resTask.ExitCode == 0) { deleted++; logger?.Report($"Đã xóa tác vụ lịch trình: {item.PathOrKey}"); }
                    else { failed++; logger?.Report($"Không xóa được tác vụ {item.PathOrKey}"); }
                    break;

                case LeftoverKind.RegistryKey:
                    // Keys the policy protects are counted as failed, not silently skipped, so the
                    // summary shows they were kept.
                    if (!SafeRegistryPolicy.IsSafeToDeleteRegistryKey(item.PathOrKey)) { failed++; logger?.Report($"Bỏ qua khóa bảo vệ: {item.PathOrKey}"); break; }
                    // When the backup fails the key is left alone. ExportKeyBeforeDelete has
                    // already logged the reason.
                    if (!ExportKeyBeforeDelete(item, session, appName, logger)) { failed++; break; }
                    if (_registryManager.DeleteKeyTree(item.RegistryHive, item.RegistrySubKey!, item.RegistryViewKind)) { deleted++; logger?.Report($"Đã xóa khóa Registry: {item.PathOrKey}"); }
                    else { failed++; logger?.Report($"Không xóa được khóa Registry: {item.PathOrKey}"); }
                    break;

                case LeftoverKind.RegistryValue:
                    // An item with no value name leaves the switch without changing any count, so
                    // it appears as neither deleted nor failed.
                    if (string.IsNullOrEmpty(item.RegistryValueName)) break;
                    if (!ExportKeyBeforeDelete(item, session, appName, logger)) { failed++; break; }
                    if (_registryManager.DeleteValue(item.RegistryHive, item.RegistrySubKey!, item.RegistryValueName, item.RegistryViewKind)) { deleted++; logger?.Report($"Đã xóa giá trị Registry: {item.PathOrKey}"); }
                    else { failed++; logger?.Report($"Không xóa được giá trị Registry: {item.PathOrKey}"); }
                    break;

                case LeftoverKind.Directory:
                case LeftoverKind.File:
                case LeftoverKind.Shortcut:
                    var directory = item.Kind == LeftoverKind.Directory;
                    // Only directories are checked against the path policy. Files and shortcuts go
                    // to the vault without this check.
                    if (directory && !SafePathPolicy.IsSafeToDeleteDirectory(item.PathOrKey!, appName)) { failed++; logger?.Report($"Bỏ qua thư mục được bảo vệ: {item.PathOrKey}"); break; }
                    // Any exception from archiving keeps the item where it is, counts it as
                    // failed, and the loop goes on to the next item.
                    try { _vault.Archive(session, appName, item.PathOrKey!, directory, item.SizeBytes); deleted++; logger?.Report($"Đã chuyển vào kho khôi phục: {item.PathOrKey}"); }
                    catch (Exception ex) { failed++; logger?.Report($"Giữ lại {item.PathOrKey}: {ex.Message}"); }
                    break;
            }
        }

        return new LeftoverDeleteSummary(deleted, scheduled, failed, session);
    }

    /// <summary>
    /// Returns false instead of throwing, so one failed backup does not stop the remaining items.
    /// </summary>
    private bool ExportKeyBeforeDelete(LeftoverItem item, string session, string appName, IProgress<string>? logger)
    {
        try
        {
            _vault.ArchiveRegistry(session, appName, item);
            logger?.Report($"Đã sao lưu Registry: {item.PathOrKey}");
            return true;
        }
        catch (Exception ex)
        {
            logger?.Report($"Giữ lại {item.PathOrKey}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Goes through every running process. Reading MainModule throws for processes the caller
    /// cannot inspect, and the empty catch skips those without logging.
    /// </summary>
    public static void KillProcessesInsideDirectory(string targetDir, IProgress<string>? logger = null)
    {
        if (string.IsNullOrWhiteSpace(targetDir)) return;
        foreach (var p in Process.GetProcesses())
        {
            try
            {
                var path = p.MainModule?.FileName;
                if (!string.IsNullOrEmpty(path) && SafePathPolicy.IsSubPathOf(path, targetDir))
                {
                    var name = p.ProcessName;
                    p.Kill();
                    // Waits at most 2 seconds for the process to exit, then goes on whether or not
                    // it has.
                    p.WaitForExit(2000);
                    logger?.Report($"Đã đóng tiến trình đang chạy: {name}");
                }
            }
            catch
            { }
            finally
            {
                // Each Process object is disposed, whether or not it matched or threw.
                p.Dispose();
            }
        }
    }
}

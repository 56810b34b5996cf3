/*
 * Builds the storage overview's inventory: every ready fixed drive with its capacity, free space
 * and the programs and Store packages whose folders lie on it, largest first. A program matched to
 * a specialised target other than WPS counts as antivirus (Cốc Cốc included), a system component
 * or system package as system. A Store list that cannot be read leaves only the programs.
 */
using Synolin.Uninstaller.Domain;
using Synolin.Uninstaller.Domain.Models;

namespace Synolin.Uninstaller.Infrastructure;

public sealed class StorageInventoryRepository(InstalledProgramsRepository programsRepository, AppxPackageRepository storeAppsRepository)
{
    public async Task<IReadOnlyList<DriveStorage>> ReadAsync()
    {
        var apps = await Task.Run(() => programsRepository.LoadAll(includeSystem: true).Select(program => new StorageApp(
            program.DisplayName,
            program.InstallLocation,
            program.EstimatedSizeKb * 1024,
            program.IsSystemComponent ? StorageGroup.System
                : program.MatchedTargetApp is { } target && target != TargetApp.WpsOffice ? StorageGroup.Antivirus : StorageGroup.Installed,
            program.DisplayIconRaw,
            program.MatchedTargetApp)).ToList());
        try
        {
            var packages = await storeAppsRepository.LoadPackagesAsync(includeSystem: true);
            apps.AddRange(await Task.Run(() => packages.Select(package => new StorageApp(
                package.DisplayName,
                package.InstallLocation,
                InstalledProgramsRepository.EstimateDirectorySizeKb(package.InstallLocation) * 1024,
                package.IsSystemComponent ? StorageGroup.System : StorageGroup.Store,
                package.LogoPath)).ToList()));
        }
        catch (InvalidOperationException)
        {
            // Không đọc được danh sách Store: vẫn hiện các ứng dụng đã cài.
        }
        return DriveInfo.GetDrives()
            .Where(drive => drive.IsReady && drive.DriveType == DriveType.Fixed)
            .Select(drive => new DriveStorage(
                drive.Name,
                drive.TotalSize,
                drive.TotalFreeSpace,
                apps.Where(app => !string.IsNullOrWhiteSpace(app.Path) &&
                                  string.Equals(Path.GetPathRoot(app.Path), drive.Name, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(app => app.EstimatedBytes)
                    .ToArray()))
            .ToArray();
    }
}

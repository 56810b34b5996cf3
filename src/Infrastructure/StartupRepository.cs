/*
 * Lists programs that start with Windows from three Run keys and two Startup folders, and enables,
 * disables or deletes them. Each entry carries the hive, view and subkeys needed to act on it, so
 * SetEnabled and DeleteEntry rely on entries built by LoadAll. Enabled state lives in the matching
 * StartupApproved value, whose bytes StartupApprovalParser reads and builds. Toggling touches only
 * that value. Registry reads and writes and file deletion go through the injected managers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Synolin.Uninstaller.Domain.DeepScan;
using Synolin.Uninstaller.Domain.Models;
using Synolin.Uninstaller.Domain.Startup;
using Microsoft.Win32;

namespace Synolin.Uninstaller.Infrastructure;

/// <summary>
/// Nguồn khởi động: Run (HK + WOW32), Startup folder; trạng thái qua StartupApproved.
/// </summary>
public class StartupRepository
{
    private const string RunSubKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunSubKeyLm = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    private const string ApprovedRunCu = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
    private const string ApprovedRunLm = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
    private const string ApprovedRun32Lm = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run32";
    private const string ApprovedFolderCu = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\StartupFolder";
    private const string ApprovedFolderLm = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\StartupFolder";

    private readonly IRegistryManager _registryManager;
    private readonly IFileSystemManager _fileSystemManager;

    public StartupRepository(IRegistryManager registryManager, IFileSystemManager fileSystemManager)
    {
        _registryManager = registryManager;
        _fileSystemManager = fileSystemManager;
    }

    public IReadOnlyList<StartupEntry> LoadAll()
    {
        List<StartupEntry> list = [];
        // HKCU Run is read once in the default view, while HKLM Run is read in both the 64-bit and
        // the 32-bit view, each paired with its own approval key.
        LoadRegistryRun(list, RegistryHive.CurrentUser, RegistryView.Default, RunSubKey,
            ApprovedRunCu, StartupSourceKind.RegistryCurrentUser);
        LoadRegistryRun(list, RegistryHive.LocalMachine, RegistryView.Registry64, RunSubKeyLm,
            ApprovedRunLm, StartupSourceKind.RegistryLocalMachine64);
        LoadRegistryRun(list, RegistryHive.LocalMachine, RegistryView.Registry32, RunSubKeyLm,
            ApprovedRun32Lm, StartupSourceKind.RegistryLocalMachine32);

        LoadStartupFolder(list, Environment.GetFolderPath(Environment.SpecialFolder.Startup),
            RegistryHive.CurrentUser, ApprovedFolderCu, StartupSourceKind.StartupFolderUser);
        LoadStartupFolder(list, Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup),
            RegistryHive.LocalMachine, ApprovedFolderLm, StartupSourceKind.StartupFolderCommon);

        // The combined list is sorted by display name, ignoring case; the same name from different
        // sources stays as separate entries with distinct Ids.
        return list.OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private void LoadRegistryRun(
        List<StartupEntry> list,
        RegistryHive hive,
        RegistryView view,
        string runSubKey,
        string approvalSubKey,
        StartupSourceKind sourceKind)
    {
        string[] valueNames = _registryManager.GetValueNames(hive, runSubKey, view);
        foreach (string name in valueNames)
        {
            // Blank value names are skipped, and so are values that are not non-empty strings, so
            // binary or numeric Run values never appear.
            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            string? command = _registryManager.GetValue(hive, runSubKey, name, view) as string;
            if (string.IsNullOrWhiteSpace(command))
            {
                continue;
            }

            // Approval is looked up under the same value name, always in the 64-bit view, where
            // the Run32 approvals of 32-bit entries live too; if none exists, null is passed to
            // the parser.
            byte[]? approvalBytes = _registryManager.GetBinaryValue(hive, approvalSubKey, name, RegistryView.Registry64);
            string exePath = SafePathPolicy.ExtractExecutablePathFromCommand(command, allowBarePathWithSpaces: false) ?? string.Empty;

            list.Add(new StartupEntry
            {
                Id = $"{sourceKind}:{name}",
                Name = name,
                Command = command,
                ExecutablePath = exePath,
                Publisher = ReadPublisher(exePath),
                SourceKind = sourceKind,
                IsEnabled = StartupApprovalParser.IsEnabled(approvalBytes),
                RegistryHive = hive,
                RegistryViewKind = view,
                RunSubKey = runSubKey,
                ApprovalSubKey = approvalSubKey,
                ApprovalValueName = name,
            });
        }
    }

    private void LoadStartupFolder(
        List<StartupEntry> list,
        string? folderPath,
        RegistryHive approvalHive,
        string approvalSubKey,
        StartupSourceKind sourceKind)
    {
        if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
        {
            return;
        }

        // A failure while enumerating ends this folder's scan but keeps the entries already added
        // and does not affect the other sources.
        try
        {
            foreach (string file in Directory.EnumerateFiles(folderPath))
            {
                string fileName = Path.GetFileName(file);
                if (fileName.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Shortcuts resolve to their target, falling back to the .lnk path itself; other
                // files are used as their own command.
                string command = file.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)
                    ? ShortcutTargetResolver.ResolveTarget(file) ?? file
                    : file;

                // Folder approval is keyed by the file name with its extension and always read in
                // the 64-bit view, whereas Name drops the extension.
                byte[]? approvalBytes = _registryManager.GetBinaryValue(
                    approvalHive, approvalSubKey, fileName, RegistryView.Registry64);

                list.Add(new StartupEntry
                {
                    Id = $"{sourceKind}:{fileName}",
                    Name = Path.GetFileNameWithoutExtension(file),
                    Command = command,
                    ExecutablePath = command,
                    Publisher = ReadPublisher(command),
                    SourceKind = sourceKind,
                    IsEnabled = StartupApprovalParser.IsEnabled(approvalBytes),
                    RegistryHive = approvalHive,
                    RegistryViewKind = RegistryView.Registry64,
                    ApprovalSubKey = approvalSubKey,
                    ApprovalValueName = fileName,
                    ShortcutFilePath = file,
                });
            }
        }
        catch
        {
            // ignore enumeration errors
        }
    }

    public bool SetEnabled(StartupEntry entry, bool enable)
    {
        try
        {
            // Fresh approval bytes are built from the enable flag and the current UTC time and
            // written to the entry's approval value.
            byte[] data = StartupApprovalParser.BuildApprovalBytes(enable, DateTime.UtcNow);
            _registryManager.SetBinaryValue(
                entry.RegistryHive,
                entry.ApprovalSubKey,
                entry.ApprovalValueName,
                data,
                RegistryView.Registry64);
            // If building or writing throws, IsEnabled keeps its old value and false is returned.
            entry.IsEnabled = enable;
            return true;
        }
        catch
        {
            return false;
        }
    }

    public bool DeleteEntry(StartupEntry entry)
    {
        try
        {
            bool removed;
            if (entry.SourceKind is StartupSourceKind.StartupFolderUser or StartupSourceKind.StartupFolderCommon)
            {
                // For folder entries an empty shortcut path counts as already removed; otherwise
                // the result of deleting the file decides.
                removed = string.IsNullOrEmpty(entry.ShortcutFilePath)
                    || _fileSystemManager.DeleteFile(entry.ShortcutFilePath);
            }
            else
            {
                removed = _registryManager.DeleteValue(
                    entry.RegistryHive,
                    entry.RunSubKey,
                    entry.Name,
                    entry.RegistryViewKind);
            }

            // The approval value is removed in both cases and its result is ignored, so the return
            // value reflects only the Run value or the shortcut.
            _registryManager.DeleteValue(
                entry.RegistryHive,
                entry.ApprovalSubKey,
                entry.ApprovalValueName,
                RegistryView.Registry64);

            return removed;
        }
        catch
        {
            return false;
        }
    }

    public static void OpenFileLocation(StartupEntry entry)
    {
        // The executable is preferred; the shortcut path is used when the executable is missing,
        // and nothing happens when neither exists.
        string path = File.Exists(entry.ExecutablePath) ? entry.ExecutablePath : entry.ShortcutFilePath;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return;
        }
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"/select,\"{path}\"",
                UseShellExecute = true,
            });
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Returns the version resource's company name, trimmed, or a dash when the path is blank or
    /// missing, has no company name, or cannot be read.
    /// </summary>
    private static string ReadPublisher(string? exePath)
    {
        if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
        {
            return "—";
        }
        try
        {
            FileVersionInfo info = FileVersionInfo.GetVersionInfo(exePath);
            return string.IsNullOrWhiteSpace(info.CompanyName) ? "—" : info.CompanyName.Trim();
        }
        catch
        {
            return "—";
        }
    }
}

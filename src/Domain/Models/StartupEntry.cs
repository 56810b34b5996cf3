/*
 * Describes one program that starts with Windows. It has fields for a registry location (hive,
 * view, Run subkey and approval value), a nullable shortcut file path, an enabled flag, and a
 * display label derived from the kind of source.
 */
using Microsoft.Win32;

namespace Synolin.Uninstaller.Domain.Models
{
    public class StartupEntry
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Command { get; set; } = string.Empty;
        public string ExecutablePath { get; set; } = string.Empty;
        /// <summary>
        /// Publisher starts as a dash rather than an empty string.
        /// </summary>
        public string Publisher { get; set; } = "—";
        public StartupSourceKind SourceKind { get; set; }
        public bool IsEnabled { get; set; }

        public RegistryHive RegistryHive { get; set; }
        public RegistryView RegistryViewKind { get; set; }
        public string RunSubKey { get; set; } = string.Empty;
        public string ApprovalSubKey { get; set; } = string.Empty;
        public string ApprovalValueName { get; set; } = string.Empty;

        /// <summary>
        /// Unlike the string fields above, which start empty, this one defaults to null.
        /// </summary>
        public string? ShortcutFilePath { get; set; }

        public string SourceLabel
        {
            get
            {
                // Any StartupSourceKind value not listed here falls back to "Khác".
                return SourceKind switch
                {
                    StartupSourceKind.RegistryCurrentUser => "HKCU Run",
                    StartupSourceKind.RegistryLocalMachine64 => "HKLM Run (64-bit)",
                    StartupSourceKind.RegistryLocalMachine32 => "HKLM Run (32-bit)",
                    StartupSourceKind.StartupFolderUser => "Thư mục Startup (Người dùng)",
                    StartupSourceKind.StartupFolderCommon => "Thư mục Startup (Hệ thống)",
                    _ => "Khác"
                };
            }
        }
    }
}

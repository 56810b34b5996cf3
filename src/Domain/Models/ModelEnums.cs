/*
 * Enums that group programs and name where a startup entry is registered.
 */
namespace Synolin.Uninstaller.Domain.Models;

public enum StorageGroup
{
    Installed,
    Store,
    System,
    Antivirus
}

public enum StartupSourceKind
{
    RegistryCurrentUser,
    RegistryLocalMachine64,
    RegistryLocalMachine32,
    StartupFolderUser,
    StartupFolderCommon
}

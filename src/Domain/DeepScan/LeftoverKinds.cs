/*
 * Enums grading a found leftover and naming the kind of object it is.
 */
namespace Synolin.Uninstaller.Domain.DeepScan;

public enum LeftoverConfidence
{
    High,
    Medium
}

public enum LeftoverKind
{
    Directory,
    File,
    Shortcut,
    RegistryKey,
    RegistryValue,
    Service,
    ScheduledTask
}

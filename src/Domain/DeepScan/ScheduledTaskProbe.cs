/*
 * Holds one scheduled task's name and its execute path.
 */
namespace Synolin.Uninstaller.Domain.DeepScan;

public record ScheduledTaskProbe(string TaskName, string ExecutePath);

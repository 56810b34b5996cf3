namespace Synolin.Uninstaller.Domain.Models;

/// <summary>A point-in-time record of what is on the machine, taken just before or just after an install.</summary>
public record InstallSnapshot(DateTime Started, TracePoint[] Points);

namespace Synolin.Uninstaller.Domain.Models;

/// <summary>One thing an install added, changed, or removed.</summary>
public record InstallChange(string Action, string Kind, string Path, string? ProductId, string? Product);

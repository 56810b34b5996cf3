namespace Synolin.Uninstaller.Domain.DeepScan;

/// <summary>Path behind the label, or null when not a path (e.g. a value name).</summary>
public sealed record ReviewEntry(string Label, string? Path = null);

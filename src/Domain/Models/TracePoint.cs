namespace Synolin.Uninstaller.Domain.Models;

/// <summary>
/// A single "this exists on the machine" observation. Kind and Path identify the thing across snapshots; Fingerprint is
/// what changes when it is installed or updated in place, which is how an in-place update shows up at all.
/// </summary>
public record TracePoint(string Kind, string Path, string Fingerprint, string? ProductId = null, string? Product = null);

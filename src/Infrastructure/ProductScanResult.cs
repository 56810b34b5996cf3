/*
 * Pairs the product folders a scan matched with per-volume scan statistics.
 */
using Synolin.Uninstaller.Domain;
using Synolin.Uninstaller.Domain.Models;
namespace Synolin.Uninstaller.Infrastructure;

public record ProductScanResult(
    Dictionary<TargetApp, string[]> Matches,
    VolumeScanResult[] Volumes);

/*
 * Defines the contract every cleaner implements, along with enums naming the supported target
 * programs and the possible detection outcomes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Synolin.Uninstaller.Domain;

/// <summary>
/// As set by WpsCleaner: Installed when an uninstaller was found, RemnantsOnly when only leftovers
/// were, NotDetected otherwise.
/// </summary>
public enum DetectionStatus
{
    NotDetected,
    Installed,
    RemnantsOnly
}

public enum TargetApp
{
    WpsOffice,
    CocCoc,
    McAfee,
    Avg,
    Qihoo360,
    TrendMicro,
    Bkav,
    Avast,
    Avira,
    Eset,
    Huorong,
    Rav,
    BluPro
}

public interface IAppCleaner
{
    TargetApp AppType { get; }
    string DisplayName { get; }
    string Description { get; }
    bool SupportsOfficialUninstall { get; }
    bool SupportsPreventReinstall { get; }

    Task<DetectionResult> DetectAsync(CancellationToken ct = default);
    Task<bool> UninstallOfficialAsync(IProgress<string> logger, CancellationToken ct = default);
    Task<bool> CleanupResidualsAsync(IProgress<string> logger, CancellationToken ct = default);
    Task<bool> PreventReinstallAsync(bool enable, IProgress<string> logger, CancellationToken ct = default);
}

/*
 * Maps an uninstaller's exit result to a RemovalState; a timeout overrides any code, and the 1602,
 * 1641 and 3010 cases apply only when msi is set.
 */
namespace Synolin.Uninstaller.Domain.Uninstall;

public static class RemovalPolicy
{
    public static RemovalState Classify(int exitCode, bool timedOut, bool msi)
        => timedOut ? RemovalState.TimedOut : exitCode switch
        {
            0 => RemovalState.Verify,
            1223 => RemovalState.Cancelled,
            1602 when msi => RemovalState.Cancelled,
            1641 or 3010 when msi => RemovalState.RestartRequired,
            _ => RemovalState.Failed
        };

    /// <summary>
    /// Cleanup is allowed only when the original key, any matching product and a shared location
    /// are all absent.
    /// </summary>
    public static bool CanClean(bool originalKeyExists, bool matchingProductExists, bool sharedLocation)
        => !originalKeyExists && !matchingProductExists && !sharedLocation;
}

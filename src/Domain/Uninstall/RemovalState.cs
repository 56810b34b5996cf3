/*
 * End states a single program removal can report.
 */
namespace Synolin.Uninstaller.Domain.Uninstall
{
    public enum RemovalState
    {
        Verify,
        Cancelled,
        RestartRequired,
        Failed,
        TimedOut
    }
}

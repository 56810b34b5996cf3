/*
 * States shown for entries in a processing queue, from waiting to a final outcome.
 */
namespace Synolin.Uninstaller.ViewModels;

public enum QueueState
{
    Waiting,
    Running,
    Verified,
    Failed,
    Cancelled,
    Restart,
    Skipped,
    Stopped,
    Unverified
}

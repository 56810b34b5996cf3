/*
 * Contracts for creating a restore point, toggling Safe Boot, and scheduling or cancelling a
 * restart.
 */
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Synolin.Uninstaller.Infrastructure;

public interface ISystemRestoreManager
{
    Task<bool> CreateRestorePointAsync(string description);
}

public interface IBootModeManager
{
    bool EnableSafeBootMinimal();
    bool DisableSafeBoot();
    void RestartSystem(int delaySeconds = 0);
    void CancelRestart();
}

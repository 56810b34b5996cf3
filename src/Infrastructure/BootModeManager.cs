/*
 * Turns minimal safe boot on or off for the current boot entry by running bcdedit, and reports
 * success only when bcdedit exits with code 0. It also schedules or cancels a forced restart
 * through shutdown.exe, without waiting for it or checking its result.
 */
using System.Diagnostics;

namespace Synolin.Uninstaller.Infrastructure;

/// <summary>
/// Triển khai <see cref="IBootModeManager"/> bằng bcdedit và shutdown.
/// </summary>
public class BootModeManager : IBootModeManager
{
    public bool EnableSafeBootMinimal()
        => RunBcdedit("/set {current} safeboot minimal") == 0;

    public bool DisableSafeBoot()
        => RunBcdedit("/deletevalue {current} safeboot") == 0;

    public void RestartSystem(int delaySeconds = 0)
    {
        Process.Start(new ProcessStartInfo
        {
            FileName = "shutdown.exe",
            Arguments = $"/r /f /t {delaySeconds}",
            UseShellExecute = false,
            CreateNoWindow = true
        });
    }

    public void CancelRestart()
    {
        Process.Start(new ProcessStartInfo
        {
            FileName = "shutdown.exe",
            Arguments = "/a",
            UseShellExecute = false,
            CreateNoWindow = true
        });
    }

    private static int RunBcdedit(string arguments)
    {
        try
        {
            // Chờ tối đa 5 giây để bcdedit bị treo không làm đông cứng luồng gọi.
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = "bcdedit.exe",
                Arguments = arguments,
                UseShellExecute = false,
                CreateNoWindow = true
            });
            process?.WaitForExit(5000);
            // If bcdedit is still running after the wait, reading ExitCode throws, and the catch
            // turns that into -1, as it does for a failed start; a null process also gives -1.
            return process?.ExitCode ?? -1;
        }
        catch
        {
            return -1;
        }
    }
}

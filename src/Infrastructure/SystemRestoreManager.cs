/*
 * Creates a System Restore point through PowerShell's Checkpoint-Computer and reports whether the
 * command succeeded; a warning, such as a point refused within 24 h of another, counts as a
 * failure. The description is passed inside a single-quoted literal.
 */
namespace Synolin.Uninstaller.Infrastructure;

public class SystemRestoreManager : ISystemRestoreManager
{
    private readonly IProcessRunner _processRunner = new ProcessRunner();

    public async Task<bool> CreateRestorePointAsync(string description)
    {
        var script = "$ErrorActionPreference = 'Stop'; $WarningPreference = 'Stop'; " +
                     $"Checkpoint-Computer -Description '{description.Replace("'", "''")}' -RestorePointType MODIFY_SETTINGS";
        var encodedCommand = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(script));
        var result = await _processRunner.RunAsync(
            "powershell.exe",
            "-NoProfile -NonInteractive -EncodedCommand " + encodedCommand,
            runAsAdmin: false,
            timeoutMs: 180_000);
        return result.ExitCode == 0 && !result.TimedOut;
    }
}

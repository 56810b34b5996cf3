/*
 * Runs an external program and turns the outcome into a result record instead of throwing.
 * Normally the window is hidden and stdout and stderr are captured as UTF-8. In admin mode the
 * shell starts the program with the "runas" verb, which cannot redirect streams, so output and
 * error stay empty. Both modes race the process exit against a timer and kill the whole process
 * tree if the timer finishes first. KillProcesses ends processes by name and counts how many it
 * stopped.
 */
using System.Diagnostics;
using System.Text;

namespace Synolin.Uninstaller.Infrastructure;

public record ProcessResult(int ExitCode, string Output, string Error, bool TimedOut);

public class ProcessRunner : IProcessRunner
{
    public async Task<ProcessResult> RunAsync(string fileName, string arguments, bool runAsAdmin = false, int timeoutMs = 60000, CancellationToken ct = default)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = fileName,
            Arguments = arguments,
            UseShellExecute = runAsAdmin,
            CreateNoWindow = !runAsAdmin,
            WindowStyle = runAsAdmin ? ProcessWindowStyle.Normal : ProcessWindowStyle.Hidden,
            RedirectStandardOutput = !runAsAdmin,
            RedirectStandardError = !runAsAdmin,
        };

        if (!runAsAdmin)
        {
            startInfo.StandardOutputEncoding = Encoding.UTF8;
            startInfo.StandardErrorEncoding = Encoding.UTF8;
        }
        else
        {
            startInfo.Verb = "runas";
        }

        try
        {
            using var process = new Process { StartInfo = startInfo };
            process.Start();
            // Cancelling the token ends the whole process tree, as a timeout does.
            using var cancelKill = ct.Register(() => { try { process.Kill(true); } catch { } });

            string output = string.Empty;
            string error = string.Empty;

            if (!runAsAdmin)
            {
                // Both streams are read at the same time, before waiting for exit. Otherwise a
                // child that fills one pipe buffer would block while the runner waits for it to
                // exit.
                var outTask = process.StandardOutput.ReadToEndAsync();
                var errTask = process.StandardError.ReadToEndAsync();

                var waitTask = process.WaitForExitAsync(ct);
                var delayTask = Task.Delay(timeoutMs, ct);

                var completed = await Task.WhenAny(waitTask, delayTask);
                if (completed == delayTask)
                {
                    try { process.Kill(true); } catch { }
                    // A timeout returns -1 with TimedOut set. Start failures also return -1, but
                    // with TimedOut false.
                    return new ProcessResult(-1, string.Empty, "Timeout", true);
                }

                await waitTask;
                // Once the process has exited, both reads end at end of stream, so awaiting them
                // here returns the full output.
                await Task.WhenAll(outTask, errTask);
                output = outTask.Result;
                error = errTask.Result;
            }
            else
            {
                var waitTask = process.WaitForExitAsync(ct);
                var delayTask = Task.Delay(timeoutMs, ct);
                var completed = await Task.WhenAny(waitTask, delayTask);
                if (completed == delayTask)
                {
                    try { process.Kill(true); } catch { }
                    return new ProcessResult(-1, string.Empty, "Timeout", true);
                }
                await waitTask;
            }

            return new ProcessResult(process.ExitCode, output, error, false);
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // Cancelled by user (UAC denied)
            return new ProcessResult(1223, string.Empty, ex.Message, false);
        }
        catch (Exception ex)
        {
            // Any other failure, such as a missing executable or a cancelled token (whose child
            // has been killed), becomes exit code -1 with the exception message.
            return new ProcessResult(-1, string.Empty, ex.Message, false);
        }
    }

    /// <summary>
    /// GetProcessesByName expects names without the ".exe" extension. A process that cannot be
    /// killed, for example because access is denied or it has already exited, is skipped and not
    /// counted.
    /// </summary>
    public int KillProcesses(params string[] processNames)
    {
        int killed = 0;
        foreach (var name in processNames)
        {
            try
            {
                var matches = Process.GetProcessesByName(name);
                foreach (var p in matches)
                {
                    try
                    {
                        p.Kill();
                        p.WaitForExit(2000);
                        killed++;
                    }
                    catch { }
                    finally { p.Dispose(); }
                }
            }
            catch { }
        }
        return killed;
    }
}

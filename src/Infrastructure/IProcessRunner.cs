/*
 * Contract for launching a program, optionally elevated with a timeout, and for ending processes
 * by name and returning a count.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Synolin.Uninstaller.Infrastructure
{
    public interface IProcessRunner
    {
        Task<ProcessResult> RunAsync(string fileName, string arguments, bool runAsAdmin = false, int timeoutMs = 60000, CancellationToken ct = default);
        int KillProcesses(params string[] processNames);
    }
}

/*
 * Contract that configures process start info, decides whether to accept a process, and reports
 * readiness.
 */
using System.Diagnostics;

public interface IProcessLauncher
{
    void Configure(ProcessStartInfo startInfo);
    bool Accepts(Process process);
    bool IsReady { get; }
}

using System;
using VisualGDB;
using VisualGDBExtensibility;
using ZalmeZa.Commands;

public class GdbServerSession : IDisposable
{
    public VisualGDBProjectHelpers.CommonGDBServerSettings ServerSettings = new VisualGDBProjectHelpers.CommonGDBServerSettings() { TerminateGDBServerOnExit = true };
    public readonly RemoteHostSettings HostSettings;
    public BSPEngine.IConsoleOutputClassifier OutputClassifier;
    public GdbServerSession(RemoteHostSettings host)
    {
        HostSettings = host;
    }
    public int Attempts;
    public CommandArgs2 Program;
    internal bool IsOwned = true;

    public void Dispose()
    {
        // Only a session that still owns its server program stops and releases it; with IsOwned
        // false, Dispose leaves Program running and assigned.
        if (this.Program != null && IsOwned)
        {
            // Any failure while stopping or disposing the server is swallowed, so disposal never
            // throws.
            try
            {
                if (ServerSettings.TerminateGDBServerOnExit)
                {
                    // A wait happens only for a positive ExitTimeout, letting the server exit by
                    // itself within that limit before it is killed.
                    if (ServerSettings.ExitTimeout > 0)
                        using (var ctx = new VisualGDB.Common_GUI.WPF.ConditionWaitContext() { Text = "Waiting for gdbserver to stop...", TimeLimit = ServerSettings.ExitTimeout, IsCompleted = () => !Program.IsRunning })
                            AppHost.WaitFor(ctx);

                    // Termination is skipped when the server already stopped during the wait.
                    if (this.Program.IsRunning)
                        this.Program.TerminateProgram();
                }

                this.Program.Dispose();
                // Clearing Program makes a repeated Dispose do nothing.
                this.Program = null;
            }
            catch
            {
            }
        }
    }
}

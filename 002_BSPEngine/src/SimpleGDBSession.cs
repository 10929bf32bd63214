/*
 * Declares a GDB session interface covering remote connection, async mode, expression evaluation,
 * raw commands, initial breakpoints, progress reporting, and resume or step calls that wait for a
 * stop within a timeout, plus the two step kinds those calls accept.
 */
namespace BSPEngine
{
	/// <summary>
	/// GDB logic shared by different projects.
	/// </summary>
    public interface ISimpleGDBSession
    {
        void ConnectToExtendedRemote(string host, int port, bool expectTargetToRun);
        void EnableAsyncMode(GDBAsyncMode async, bool nonstop, bool useInterruptToBreak);
        string EvaluateExpression(string expression);
        ILoadProgressReporter CreateScopedProgressReporter(string caption, string[] stages);
        IHiddenStopAwaiter InterceptFirstStoppedEvent();
        void RequestInitialBreakpoint(string initialHardBreakpointExpression);
        SimpleGDBCommandResult RunGDBCommand(string command, bool expandSystemVariables = true);
        void ResumeAndWaitForStop(int timeout);
        void StepAndWaitForStop(StepKind kind, int timeout);
        void SendInformationalOutput(string line);
    }

    public enum StepKind
    {
        StepInstruction,
        ResumeUnconditionally
    }
}

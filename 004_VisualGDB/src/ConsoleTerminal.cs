using System;
using ZalmeZa.Commands;

/// <summary>
/// The console of a debugged program: the text that the program (or the terminal that shows it)
/// prints arrives here; text typed for the program goes to the process that forwards its output.
/// </summary>
public class ConsoleTerminal : TransportBase, DeviceTarget, CommandArgs2
{
    /// <summary>
    /// The program that the console belongs to (the debugged program, or the terminal program that
    /// shows its output).
    /// </summary>
    public string ProgramPath;
    /// <summary>
    /// How the terminal program was started; null when the console is not a terminal program.
    /// </summary>
    public CommandLineAction Launcher;
    /// <summary>
    /// The process whose pseudo-terminal the program writes to; it brings the output here and takes
    /// the text typed for the program.
    /// </summary>
    public IPipedProcess ProgramOutputForwarder;

    public void PipeCreated(IPipedProcess pipe)
    {
    }

    public void TextReceived(string text, SwitchState stream)
    {
        ReportOutput(text, stream == SwitchState.Off);
    }

    public void PipeClosed(int? exitCode)
    {
        ReportExit(exitCode);
    }

    public void SendText(string text)
    {
        ProgramOutputForwarder?.WriteText(text);
    }

    public bool SendBreak()
    {
        return ProgramOutputForwarder?.SendInterrupt() ?? false;
    }

    public void TerminateProgram()
    {
        ProgramOutputForwarder?.Dispose();
        ProgramOutputForwarder = null;
        ReportExit(null);
    }

    public void Dispose()
    {
        ProgramOutputForwarder?.Dispose();
        ProgramOutputForwarder = null;
    }
}

using System.Collections.Generic;

/// <summary>
/// The catchpoints a GDB session keeps set: process events, system calls and C++ exceptions.
/// </summary>
public class CatchpointSummary
{
    public bool Exec;
    public bool Fork;
    public bool Vfork;
    public List<string> Syscalls;
    public List<GdbSession2.BreakpointManager.CXXCatchpoint> CXXCatchpoints;
}

/*
 * Defines debug event objects passed through the Visual Studio debugger interfaces. Each event
 * keeps the program it concerns and, in a writable field, a thread. Intermediate abstract classes
 * fix the attribute value that GetAttributes reports (0, 1 or 2). Each concrete event returns from
 * EventInterface the type of the event interface it implements.
 */
using System;
using System.ComponentModel.Design;
using System.Windows.Forms;

using Microsoft.VisualStudio.Debugger.Interop;
using VisualGDB;

internal abstract class DebugEvent : IDebugEvent2
{
	/// <summary>
	/// No constructor here sets it, so it stays null unless assigned after construction.
	/// </summary>
	public IDebugThread2 thread;
	public readonly IDebugProgram2 program;
	public abstract uint Attributes { get; }
	public abstract Type EventInterface { get; }
	
	protected DebugEvent(IDebugProgram2 program) { this.program = program; }
	/// <summary>
	/// Always returns 0 (S_OK) along with the subclass's fixed Attributes value.
	/// </summary>
	public int GetAttributes(out uint pdwAttr) { pdwAttr = Attributes; return 0; }
}

internal abstract class ProgramScopedEvent : DebugEvent
{
	protected ProgramScopedEvent(IDebugProgram2 program) : base(program) { }
}

internal abstract class ImmediateEvent : DebugEvent
{
	protected ImmediateEvent(IDebugProgram2 program) : base(program) { }
}

internal abstract class ProgramScopedSyncEvent : ProgramScopedEvent
{
	protected ProgramScopedSyncEvent(IDebugProgram2 program) : base(program) { }
	public override uint Attributes => 0;
}

internal abstract class ImmediateProgramEvent : ImmediateEvent
{
	protected ImmediateProgramEvent(IDebugProgram2 program) : base(program) { }
	public override uint Attributes => 1;
}

internal abstract class StopScopedEvent : ProgramScopedEvent
{
	protected StopScopedEvent(IDebugProgram2 program) : base(program) { }
	/// <summary>
	/// LoadCompleteEvent inherits this value, so its GetAttributes yields 2.
	/// </summary>
	public override uint Attributes => 2;
}

internal class ProgramCreateEvent : ProgramScopedSyncEvent, IDebugProgramCreateEvent2
{
	public override Type EventInterface => typeof(IDebugProgramCreateEvent2);
	public ProgramCreateEvent(IDebugProgram2 program) : base(program) { }
}

internal class ImmediateProgramCreateEvent : ImmediateProgramEvent, IDebugProgramCreateEvent2
{
	public override Type EventInterface => typeof(IDebugProgramCreateEvent2);
	public ImmediateProgramCreateEvent(IDebugProgram2 program) : base(program) { }
}

internal class ProcessCreateEvent : ProgramScopedSyncEvent, IDebugProcessCreateEvent2
{
	public override Type EventInterface => typeof(IDebugProcessCreateEvent2);
	public ProcessCreateEvent(IDebugProgram2 program) : base(program) { }
}

internal class ProgramDestroyEvent : ProgramScopedSyncEvent, IDebugProgramDestroyEvent2
{
	public override Type EventInterface => typeof(IDebugProgramDestroyEvent2);
	private uint exitCode;
	/// <summary>
	/// The exit code is captured once at construction and returned unchanged by GetExitCode.
	/// </summary>
	public ProgramDestroyEvent(IDebugProgram2 program, uint exitCode) : base(program) { this.exitCode = exitCode; }
	public int GetExitCode(out uint pdwExit) { pdwExit = exitCode; return 0; }
}

internal class LoadCompleteEvent: StopScopedEvent, IDebugLoadCompleteEvent2
{
	public override Type EventInterface => typeof(IDebugLoadCompleteEvent2);
	public LoadCompleteEvent(IDebugProgram2 program) : base(program) { }
}


/*
 * Adapts the IDE's debugger to IDebugEngine: the break-mode check and preprocessor evaluation go
 * to the package's DTE debugger, while Frames follows notifications passed to OnStateChanged.
 * Location, register, thread and module sets read as null.
 */
using System;
using VisualGDB.VSPackage;

internal partial class DebugEngineAdapter : IDebugEngine
{
	private readonly VisualGDBPackageCommon _Package;
	private readonly DebuggerOptions _Options = new DefaultOptions(null);

	public DebugEngineAdapter(VisualGDBPackageCommon package)
	{
		_Package = package;
	}

	public DebugSession Session { get; set; }

	public ILocationSet Locations
	{
		get { return null; }
	}

	public DebuggerOptions Options
	{
		get { return _Options; }
	}

	public StackFrame[] Frames { get; private set; }

	public IRegisterSet Registers
	{
		get { return null; }
	}

	public IThreadSet Threads
	{
		get { return null; }
	}

	public bool IsStopped
	{
		// Only break mode counts as stopped.
		get { return _Package.DTE.Debugger.CurrentMode == EnvDTE.dbgDebugMode.dbgBreakMode; }
	}

	public IModuleSet Modules
	{
		get { return null; }
	}

	public event EventHandler<StateChangedArgs> StateChanged;

	public event EventHandler<ModeChangedArgs> ModeChanged;

	/// <summary>
	/// Frames is updated before StateChanged fires so handlers see the new value: a frame change
	/// keeps just that frame, a null frame or a cleared state empties it, and other kinds leave it
	/// as it was.
	/// </summary>
	public void OnStateChanged(StateChangedArgs args)
	{
		var frameChanged = args as StateChangedArgs.FrameChangedArgs;
		if (frameChanged != null)
			Frames = frameChanged.Frame != null ? new[] { frameChanged.Frame } : null;
		else if (args is StateChangedArgs.ClearedArgs)
			Frames = null;

		StateChanged?.Invoke(this, args);
	}

	public string EvaluatePreprocessor(string expression)
	{
		return _Package.DTE.Debugger.GetExpression("$PREPROCESS:" + expression, false, -1)?.Value;
	}
}

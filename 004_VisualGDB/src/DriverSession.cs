using System;
using VisualGDB.Backend;

/// <summary>
/// A GDB session that debugs a driver loaded into the target's kernel (a kernel extension): the
/// session knows the driver's state, reports its changes, and loads or unloads the driver on the
/// target while GDB stays attached. The GDB session window shows the state and the load, unload
/// and reload buttons for it.
/// </summary>
public abstract class DriverSession : GdbSession2
{
	DriverState _DriverState = DriverState.Unloaded;

	protected DriverSession(GDBController.GDBSettings settings, RegexPatterns patterns)
		: base(settings, patterns)
	{
	}

	/// <summary>
	/// The name of the debugged driver; null when the session could not find one to debug.
	/// </summary>
	public abstract string DriverName { get; }

	public bool HasDriver => DriverName != null;

	public DriverState DriverState => _DriverState;

	/// <summary>
	/// Raised on the thread that saw the change.
	/// </summary>
	public event EventHandler<DriverEventArgs> DriverEvent;

	protected void SetDriverState(DriverState state)
	{
		_DriverState = state;
		DriverEvent?.Invoke(this, new DriverEventArgs(state));
	}

	/// <summary>
	/// Loads the driver on the target; blocks until the target has answered.
	/// </summary>
	public abstract void LoadDriver();

	public abstract void UnloadDriver();

	/// <summary>
	/// Reads the driver's state from GDB again (whether it is among the loaded modules, whether its
	/// symbols are loaded), after GDB loaded symbols; a change is reported through DriverEvent.
	/// </summary>
	public abstract void UpdateDriverState();
}

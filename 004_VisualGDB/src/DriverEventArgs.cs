using System;
using VisualGDB.Backend;

/// <summary>
/// The driver of a driver debug session changed its state (loaded, unloaded, its symbols loaded).
/// </summary>
public class DriverEventArgs : EventArgs
{
	public readonly DriverState State;

	public DriverEventArgs(DriverState state)
	{
		State = state;
	}
}

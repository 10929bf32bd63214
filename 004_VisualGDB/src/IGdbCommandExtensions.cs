using System;

/// <summary>
/// The commands that the IDE adds to GDB's own (handed in by the IDE host).
/// </summary>
public interface IGdbCommandExtensions
{
	/// <summary>
	/// Makes the commands available to the GDB sessions until the result is disposed.
	/// </summary>
	IDisposable RegisterCustomCommandSupport();
}

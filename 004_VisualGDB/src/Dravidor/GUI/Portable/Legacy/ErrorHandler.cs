using System;

namespace Dravidor.GUI.Portable.Legacy
{
	/// <summary>
	/// Called by an action runner when an itemized operation throws. Setting handled keeps the
	/// exception from reaching the caller of the runner (the operation then returns its default
	/// result); the handler may also throw an exception of its own instead.
	/// </summary>
	public delegate void ErrorHandler(Exception ex, ref bool handled);
}

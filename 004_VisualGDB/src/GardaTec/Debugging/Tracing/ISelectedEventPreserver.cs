using System;

namespace GardaTec.Debugging.Tracing
{
	/// <summary>
	/// Keeps the selected event while an event list is rebuilt: the selection is taken when the
	/// scope begins and restored when it is disposed.
	/// </summary>
	public interface ISelectedEventPreserver
	{
		IDisposable BeginUpdateScope();
	}
}

using System;

namespace VisualGDBExtensibility
{
	/// <summary>
	/// Text that the debugged target or its debugger printed (ILifecycle.OutputReceived).
	/// </summary>
	public class OutputEventArgs : EventArgs
	{
		public string Text;
	}
}

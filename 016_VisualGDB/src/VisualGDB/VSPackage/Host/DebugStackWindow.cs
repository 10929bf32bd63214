// Host stand-in: the IDE's Call Stack window as the package's debugger extension shows it
// (DebugIntegration.GetCallStackWindow). A GDB session is attached to its stack view when the
// session is ready; this host keeps the attached session and tells the view's listeners.
using System;
using Microsoft.VisualStudio.Shell;

internal class DebugStackWindow : ToolWindowPane
{
	public readonly ControlImpl Control = new ControlImpl();

	public class ControlImpl
	{
		public readonly StackView DebugStack = new StackView();
	}

	public class StackView
	{
		public GdbCompletionHost Session { get; private set; }

		public event Action SessionAttached;

		public void AttachGDBSession(GdbCompletionHost session)
		{
			Session = session;
			SessionAttached?.Invoke();
		}
	}
}

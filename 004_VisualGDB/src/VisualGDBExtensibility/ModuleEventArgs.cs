using System;

namespace VisualGDBExtensibility
{
	/// <summary>
	/// A module (program or library) that the target loaded (ILifecycle.ModuleLoaded).
	/// </summary>
	public class ModuleEventArgs : EventArgs
	{
		public IDebugModule Module;
	}
}

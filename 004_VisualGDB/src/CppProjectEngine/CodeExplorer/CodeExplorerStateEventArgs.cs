using System;

namespace CppProjectEngine.CodeExplorer
{
	/// <summary>
	/// Raised by the C++ engine when the Code Explorer becomes available (a project with code
	/// was loaded) or goes away: Controller switches between the explorer's views, null when there
	/// is nothing to explore.
	/// </summary>
	public class CodeExplorerStateEventArgs : EventArgs
	{
		public CodeExplorerStateEventArgs(ICodeExplorerController controller)
		{
			Controller = controller;
		}

		public ICodeExplorerController Controller { get; }
	}
}

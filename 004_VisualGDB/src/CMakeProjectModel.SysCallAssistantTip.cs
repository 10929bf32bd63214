using System;
using CppProjectEngine.Interfaces;

internal abstract partial class CMakeProjectModel
{
	/// <summary>
	/// The tip that a Zephyr-based project (nRF Connect) shows when its sources miss
	/// syscall_list.h: the header is one of those the Zephyr build generates under the build
	/// directory, so it exists only once the project was built; the tip's button builds it.
	/// </summary>
	public class SysCallAssistantTip : IHighLevelHeaderDiscoveryTip
	{
		/// <summary>
		/// The project whose build generates the header.
		/// </summary>
		public SysCallAssistantTip(CMakeProjectModel project)
		{
		}

		public string Text => "syscall_list.h and the other generated Zephyr headers are created when the project is built. Build the project once so that they can be found.";

		public string ButtonText => "Build project";

		public event EventHandler HighLevelFixAttempted;

		/// <summary>
		/// Builds the solution; once the build ends, the headers are looked up again.
		/// </summary>
		public void Execute()
		{
			AppHost.ActionRunner.ActiveSession.BuildSolution(() => HighLevelFixAttempted?.Invoke(this, EventArgs.Empty));
		}
	}
}

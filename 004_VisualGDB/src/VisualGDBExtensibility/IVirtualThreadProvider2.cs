using System.Collections.Generic;

namespace VisualGDBExtensibility
{
	/// <summary>
	/// A thread plug-in that also names the active thread, has settings of its own and puts
	/// controls on the debug session's toolbar.
	/// </summary>
	public interface IVirtualThreadProvider2 : IVirtualThreadProvider
	{
		/// <summary>
		/// The UniqueID of the thread that runs now, or null to let the debugger work it out.
		/// </summary>
		int? GetActiveVirtualThreadId(IGlobalExpressionEvaluator evaluator);

		void SetConfiguration(Dictionary<string, string> configuration);

		/// <summary>
		/// The settings to store when they were changed since SetConfiguration, else null.
		/// </summary>
		Dictionary<string, string> GetConfigurationIfChanged();

		/// <summary>
		/// The WPF elements to show on the toolbar; null for none.
		/// </summary>
		object[] CreateToolbarContents();
	}
}

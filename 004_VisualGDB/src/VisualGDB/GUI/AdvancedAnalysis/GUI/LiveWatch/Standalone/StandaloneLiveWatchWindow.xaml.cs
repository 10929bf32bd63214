using System.Windows;
using Dravidor.GUI.Portable.Services;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.LiveWatch.Standalone
{
	/// <summary>
	/// Live watch outside the IDE (/livewatch): the target named by the command line, watched
	/// while its program runs.
	/// </summary>
	public partial class StandaloneLiveWatchWindow : Window
	{
		readonly PortableGUIService _GUIService;

		public string Arguments { get; }

		/// <summary>
		/// Live watch reads memory through a debug session of the target, and this build has no
		/// GDB session launcher; the window says so rather than show values it cannot read.
		/// </summary>
		public string Status => "This build cannot start a debug session of the target, so no variables can be watched.";

		public StandaloneLiveWatchWindow(PortableGUIService guiService, string[] args)
		{
			_GUIService = guiService;
			Arguments = string.Join(" ", args);
			DataContext = this;
			InitializeComponent();
		}
	}
}

using System.Linq;
using System.Windows;

namespace VisualGDB.GUI.Portable.PropertyPages.Debugging
{
	/// <summary>
	/// Lists what a debug session would deploy (the deployment check of the debug settings page):
	/// each file with its project, where it is copied from and to, and when.
	/// </summary>
	partial class DeployedArtifactListWindow : Window
	{
		public DeployedArtifactListWindow()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Modal: blocks until the window closes. The summaries hold fields, so each row is shown
		/// through an object with the same names as properties, which the bindings read.
		/// </summary>
		public static void Run(DeploymentModel.DeployedItemSummary[] items)
		{
			var wnd = new DeployedArtifactListWindow();
			wnd.itemList.ItemsSource = items.Select(x => new { x.ProjectName, x.Source, x.Destination, x.Condition }).ToArray();
			wnd.ShowDialog();
		}
	}
}

using System;
using System.Windows;
using Dravidor.GUI.WPF.Controls.Basic;

namespace VisualGDB.Common_GUI.WPF.Embedded.Classic
{
	/// <summary>
	/// Asks where a shared BSP or test framework of an embedded CMake project is copied to when it
	/// is put under source control (EmbeddedProjectEditor.CopyTargetUnderSourceControl): a directory,
	/// proposed beside the project's sources.
	/// </summary>
	internal partial class BSPCopyWindow : Window
	{
		public BSPCopyWindow(string defaultDirectory)
		{
			Controller = new ControllerImpl { Directory = defaultDirectory };
			InitializeComponent();
			CommonGUIPreferences.ManageWindowLocation(this, WindowLocationManager.WindowSizeLimits.DefaultSizeLimits, VisualGDB.Common_GUI.Tools.BasicWindowSettings.None);
		}

		public ControllerImpl Controller { get; }

		/// <summary>
		/// The directory the user chose; OperationCanceledException unless the user confirmed.
		/// </summary>
		public static string Run(string defaultDirectory)
		{
			var window = new BSPCopyWindow(defaultDirectory);
			if (!AppHost.ShowDialog(window).GetValueOrDefault())
				throw new OperationCanceledException();
			return window.Controller.Directory;
		}

		public class ControllerImpl : ObservableBase
		{
			string _Directory;

			public string Directory
			{
				get { return _Directory; }
				set { _Directory = value; OnPropertyChanged(nameof(Directory)); }
			}
		}

		private void OKClicked(object sender, OKCancelBar.CancellableEventArgs e)
		{
			if (string.IsNullOrWhiteSpace(Controller.Directory))
			{
				Dialogs2.ShowError("Please specify the directory to copy the files to");
				e.Cancel = true;
			}
		}
	}
}

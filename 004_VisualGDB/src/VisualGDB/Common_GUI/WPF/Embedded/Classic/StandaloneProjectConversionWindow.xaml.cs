using System;
using System.Windows;
using Dravidor.GUI.WPF.Controls.Basic;

namespace VisualGDB.Common_GUI.WPF.Embedded.Classic
{
	/// <summary>
	/// Asks how a BSP of an embedded CMake project is made stand-alone
	/// (EmbeddedProjectEditor.ConvertToStandaloneProject): whether its files are copied into the
	/// project, and the project subdirectory that holds them (the profile's BSPSubdirectory),
	/// proposed as the BSP's name.
	/// </summary>
	internal partial class StandaloneProjectConversionWindow : Window
	{
		public StandaloneProjectConversionWindow(string bspName)
		{
			Controller = new ControllerImpl { BSPName = bspName, BSPSubdirectory = bspName, CopyFiles = true };
			InitializeComponent();
			CommonGUIPreferences.ManageWindowLocation(this, WindowLocationManager.WindowSizeLimits.DefaultSizeLimits, VisualGDB.Common_GUI.Tools.BasicWindowSettings.None);
		}

		public ControllerImpl Controller { get; }

		public struct Result
		{
			public bool CopyFiles;
			public string BSPSubdirectory;
		}

		/// <summary>
		/// The user's choices; OperationCanceledException unless the user confirmed.
		/// </summary>
		public static Result Run(string bspName)
		{
			var window = new StandaloneProjectConversionWindow(bspName);
			if (!AppHost.ShowDialog(window).GetValueOrDefault())
				throw new OperationCanceledException();
			return new Result { CopyFiles = window.Controller.CopyFiles, BSPSubdirectory = window.Controller.BSPSubdirectory };
		}

		public class ControllerImpl : ObservableBase
		{
			bool _CopyFiles;
			string _BSPSubdirectory;

			public string BSPName { get; set; }

			public bool CopyFiles
			{
				get { return _CopyFiles; }
				set { _CopyFiles = value; OnPropertyChanged(nameof(CopyFiles)); }
			}

			public string BSPSubdirectory
			{
				get { return _BSPSubdirectory; }
				set { _BSPSubdirectory = value; OnPropertyChanged(nameof(BSPSubdirectory)); }
			}
		}

		private void OKClicked(object sender, OKCancelBar.CancellableEventArgs e)
		{
			if (string.IsNullOrWhiteSpace(Controller.BSPSubdirectory))
			{
				Dialogs2.ShowError("Please specify the subdirectory for the BSP files");
				e.Cancel = true;
			}
		}
	}
}

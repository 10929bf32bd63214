using System.Linq;
using System.Windows;
using BSPEngine;
using Dravidor.GUI.WPF.Controls.Basic;
using VisualGDB.Backend.NewToolchainEngine;

namespace VisualGDB.Common_GUI.WPF.Embedded.Classic
{
	/// <summary>
	/// Asks for the platform that an embedded CMake project gets for simulation (its code built
	/// and debugged on this computer: BspCMakeProject.AddSimulationPlatform adds a configuration
	/// with Windows project settings and the chosen toolchain): the platform's name and toolchain,
	/// and, for a project that has no platforms yet, the name of its existing device platform.
	/// </summary>
	internal partial class AddSimulationPlatformWindow : Window
	{
		public AddSimulationPlatformWindow(bool askMainPlatformName)
		{
			Controller = new ControllerImpl
			{
				AskMainPlatformName = askMainPlatformName,
				MainPlatformName = VisualGDBVersion.Constants.ProductName,
				Toolchains = AppHost.FrameworkCatalog.Toolchains.AllToolchains.Where(t => t.BSPToolchain?.Toolchain.ToolchainType == ToolchainType.Windows).ToArray(),
			};
			Controller.Toolchain = Controller.Toolchains.FirstOrDefault();
			InitializeComponent();
			CommonGUIPreferences.ManageWindowLocation(this, WindowLocationManager.WindowSizeLimits.DefaultSizeLimits, VisualGDB.Common_GUI.Tools.BasicWindowSettings.None);
		}

		public ControllerImpl Controller { get; }

		public class Result
		{
			public string PlatformName;
			/// <summary>
			/// The name the existing platform takes; null when the project already had platforms.
			/// </summary>
			public string NewMainPlatformName;
			public ManagedToolchain Toolchain;
		}

		/// <summary>
		/// The user's choices; null when the user cancelled.
		/// </summary>
		public static Result Run(bool askMainPlatformName)
		{
			var window = new AddSimulationPlatformWindow(askMainPlatformName);
			if (!AppHost.ShowDialog(window).GetValueOrDefault())
				return null;
			return new Result
			{
				PlatformName = window.Controller.PlatformName,
				NewMainPlatformName = askMainPlatformName ? window.Controller.MainPlatformName : null,
				Toolchain = window.Controller.Toolchain,
			};
		}

		public class ControllerImpl : ObservableBase
		{
			string _PlatformName, _MainPlatformName;
			ManagedToolchain _Toolchain;

			public bool AskMainPlatformName { get; set; }
			public ManagedToolchain[] Toolchains { get; set; }

			public string PlatformName
			{
				get { return _PlatformName; }
				set { _PlatformName = value; OnPropertyChanged(nameof(PlatformName)); }
			}

			public string MainPlatformName
			{
				get { return _MainPlatformName; }
				set { _MainPlatformName = value; OnPropertyChanged(nameof(MainPlatformName)); }
			}

			public ManagedToolchain Toolchain
			{
				get { return _Toolchain; }
				set { _Toolchain = value; OnPropertyChanged(nameof(Toolchain)); }
			}
		}

		private void OKClicked(object sender, OKCancelBar.CancellableEventArgs e)
		{
			if (string.IsNullOrWhiteSpace(Controller.PlatformName) || Controller.Toolchain == null || Controller.AskMainPlatformName && string.IsNullOrWhiteSpace(Controller.MainPlatformName))
			{
				Dialogs2.ShowError("Please specify the platform names and select a toolchain");
				e.Cancel = true;
			}
		}
	}
}

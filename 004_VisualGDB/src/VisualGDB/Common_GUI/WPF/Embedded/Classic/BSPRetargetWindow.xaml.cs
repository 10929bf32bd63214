using System.Linq;
using System.Windows;
using BSPEngine;

namespace VisualGDB.Common_GUI.WPF.Embedded.Classic
{
	/// <summary>
	/// Changes the device that a BSP target of an embedded CMake project is configured for (the
	/// BSP node's Change Target Device): one of the devices of the same BSP. The profile read from
	/// the BSP target gets the device and its definition file, and is written back to the target
	/// (EmbeddedProjectEditor.EditProfileIfConfirmed), as ManageFrameworkReferencesWindow does for
	/// the frameworks.
	/// </summary>
	internal partial class BSPRetargetWindow : Window
	{
		public BSPRetargetWindow(LoadedBSP.ConfiguredMCU mcu)
		{
			Controller = new ControllerImpl
			{
				BSPName = mcu?.BSP?.ToString(),
				Devices = (mcu?.BSP?.MCUs ?? new System.Collections.Generic.List<LoadedBSP.LoadedMCU>()).OrderBy(m => m.ExpandedMCU?.ID).ToArray(),
			};
			Controller.SelectedDevice = Controller.Devices.FirstOrDefault(m => m.ExpandedMCU?.ID == mcu?.ExpandedMCU?.ID);
			InitializeComponent();
			CommonGUIPreferences.ManageWindowLocation(this, WindowLocationManager.WindowSizeLimits.DefaultSizeLimits, VisualGDB.Common_GUI.Tools.BasicWindowSettings.None);
		}

		public ControllerImpl Controller { get; }

		public class ControllerImpl : ObservableBase
		{
			LoadedBSP.LoadedMCU _SelectedDevice;

			public string BSPName { get; set; }
			public LoadedBSP.LoadedMCU[] Devices { get; set; }

			public LoadedBSP.LoadedMCU SelectedDevice
			{
				get { return _SelectedDevice; }
				set { _SelectedDevice = value; OnPropertyChanged(nameof(SelectedDevice)); }
			}
		}

		/// <summary>
		/// Nothing is written when the user cancels or keeps the device.
		/// </summary>
		public static void Run(BspCMakeProject prj, ProjectModel2.ProjectTarget bspTarget)
		{
			prj.ProjectView.EditProfileIfConfirmed(bspTarget, (profile, mcu) =>
			{
				var window = new BSPRetargetWindow(mcu);
				if (!AppHost.ShowDialog(window).GetValueOrDefault())
					return false;
				var device = window.Controller.SelectedDevice;
				if (device?.ExpandedMCU?.ID == null || device.ExpandedMCU.ID == profile.McuID)
					return false;
				profile.McuID = device.ExpandedMCU.ID;
				profile.MCUDefinitionFile = BspContext.GetRelativeMcuDefinitionFile(device);
				return true;
			});
		}
	}
}

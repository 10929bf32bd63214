using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.Services;

namespace VisualGDB.WPF.Wizards.Embedded.Xilinx
{
	/// <summary>
	/// The first page of the new platform wizard: the platform's name (not one of the workspace's
	/// platforms), its hardware description (XSA file) and the operating system of its first domain.
	/// </summary>
	partial class NewXilinxPlatformPage : UserControl
	{
		public readonly ControllerImpl Controller;

		public NewXilinxPlatformPage(XsctSession session, string[] existingPlatforms)
		{
			InitializeComponent();
			DataContext = Controller = new ControllerImpl(this, session, existingPlatforms);
		}

		private void Browse_Click(object sender, RoutedEventArgs e)
		{
			string file = AppHost.GUIService.CommonDialogs.ShowFileDialog(new FileBrowseRequest(FileDialogType.Open, "Select a hardware description file", "Xilinx hardware description files|*.xsa"));
			if (file != null)
				Controller.HardwareFile = file;
		}

		public class ControllerImpl : WizardPageController
		{
			readonly string[] _ExistingPlatforms;
			string _PlatformName, _HardwareFile, _OS;

			public ControllerImpl(NewXilinxPlatformPage page, XsctSession session, string[] existingPlatforms)
				: base(page, "Hardware Platform")
			{
				_ExistingPlatforms = existingPlatforms ?? new string[0];
				OperatingSystems = session.GetOSList();
				_OS = OperatingSystems.FirstOrDefault();
			}

			public string[] OperatingSystems { get; }

			public string PlatformName
			{
				get => _PlatformName;
				set { _PlatformName = value; OnPropertyChanged(nameof(PlatformName)); RaiseInputsValidChangedEvent(); }
			}

			public string HardwareFile
			{
				get => _HardwareFile;
				set { _HardwareFile = value; OnPropertyChanged(nameof(HardwareFile)); RaiseInputsValidChangedEvent(); }
			}

			public string OS
			{
				get => _OS;
				set { _OS = value; OnPropertyChanged(nameof(OS)); RaiseInputsValidChangedEvent(); }
			}

			/// <summary>
			/// The platform to create: its name (Path), its hardware file (Label, which the domain
			/// page reads the processors from) and its first domain's operating system (Key).
			/// </summary>
			public FileEntry2 Parameters => new FileEntry2 { Path = PlatformName, Label = HardwareFile, Key = OS };

			public override string CheckInputsAndReturnErrorIfAny()
			{
				if (string.IsNullOrWhiteSpace(PlatformName))
					return "Please specify the platform name";
				if (_ExistingPlatforms.Contains(PlatformName))
					return "The workspace already has a platform called " + PlatformName;
				if (string.IsNullOrEmpty(HardwareFile) || !File.Exists(HardwareFile))
					return "Please select an existing hardware description (XSA) file";
				if (OS == null)
					return "Please select the operating system";
				return null;
			}
		}
	}
}

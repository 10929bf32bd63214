using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace VisualGDB.Integration.RaspberryPi.GUI.RaspberryPi
{
	/// <summary>
	/// Programs a .uf2 image into a Pico board by copying it to the mass storage drive that the
	/// board's boot ROM shows in BOOTSEL mode (the drive with INFO_UF2.TXT in its root); the board
	/// flashes the image and restarts once the copy completes.
	/// </summary>
	public partial class FLASHProgrammingDialog : UserControl
	{
		const string InfoFileName = "INFO_UF2.TXT";

		public ModelImpl Model { get; }

		private FLASHProgrammingDialog(ModelImpl model)
		{
			Model = model;
			InitializeComponent();
		}

		private void Refresh_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.Refresh();
			}
			catch (Exception ex)
			{
				PortableGUIService.ReportException(this, ex);
			}
		}

		/// <summary>
		/// A drive of a board in BOOTSEL mode: its root and what INFO_UF2.TXT says of the board.
		/// </summary>
		public class BootDrive
		{
			public string Root;
			public string BoardID;

			public string Description => BoardID == null ? Root : Root + " (" + BoardID + ")";
		}

		public class ModelImpl : ObservableBase, IModalViewModelWithResult<bool>
		{
			readonly string _FileName;

			public ModelImpl(string uf2File)
			{
				_FileName = uf2File;
				Refresh();
			}

			public string FileName => _FileName;

			public BootDrive[] Drives { get; private set; }

			BootDrive _SelectedDrive;
			public BootDrive SelectedDrive
			{
				get => _SelectedDrive;
				set { _SelectedDrive = value; OnPropertyChanged(nameof(SelectedDrive)); }
			}

			/// <summary>
			/// Lists the ready drives that have INFO_UF2.TXT in their root and selects the first one.
			/// </summary>
			public void Refresh()
			{
				var drives = new List<BootDrive>();
				foreach (var drive in DriveInfo.GetDrives())
				{
					try
					{
						if (!drive.IsReady)
							continue;
						string info = Path.Combine(drive.RootDirectory.FullName, InfoFileName);
						if (!File.Exists(info))
							continue;
						var boardLine = File.ReadAllLines(info).FirstOrDefault(l => l.StartsWith("Board-ID:"));
						drives.Add(new BootDrive { Root = drive.RootDirectory.FullName, BoardID = boardLine?.Substring("Board-ID:".Length).Trim() });
					}
					catch (IOException)
					{
					}
					catch (UnauthorizedAccessException)
					{
					}
				}

				Drives = drives.ToArray();
				OnPropertyChanged(nameof(Drives));
				SelectedDrive = Drives.FirstOrDefault();
			}

			/// <summary>
			/// With OK, copies the image to the selected drive; throws (keeping the dialog open) when
			/// no drive is selected.
			/// </summary>
			public bool CompleteOrThrow(ModalDialogButtonClickedEventArgs args)
			{
				if (args.CommonButton != CommonBarButton.OK)
					return false;
				if (SelectedDrive == null)
					throw new Exception("No board in BOOTSEL mode was found. Connect the board while holding the BOOTSEL button and click Refresh.");
				File.Copy(_FileName, Path.Combine(SelectedDrive.Root, Path.GetFileName(_FileName)), true);
				return true;
			}

			public UserControl ConfigureWindowAndCreateControl(PortableGUIService service, ModalContentWindow window, BottomButtonBar bar)
			{
				return new FLASHProgrammingDialog(this);
			}
		}
	}
}

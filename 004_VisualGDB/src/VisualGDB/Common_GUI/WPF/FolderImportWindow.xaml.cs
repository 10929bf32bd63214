using System;
using System.IO;
using System.Linq;
using System.Windows;
using Dravidor.GUI.WPF.Controls.Basic;
using GalleRio;
using ZalmeZa.Commands;

namespace VisualGDB.Common_GUI.WPF
{
	/// <summary>
	/// Imports a folder recursively: the sources and headers of the folder and its subfolders, put
	/// into the project as they are laid out (optionally under a virtual folder of their own), or
	/// made into a new CMake target (with the folders of its files as include directories).
	/// </summary>
	internal partial class FolderImportWindow : Window
	{
		/// <summary>
		/// What a CMake project asks of the import: the new target's name (CreateNewTarget), and
		/// whether the include-directory setting is offered.
		/// </summary>
		public class CMakeContext
		{
			public string TargetName;
			public bool CreateNewTarget;
			public bool HideIncludeSetting;
		}

		public class RunResult
		{
			public VirtualDirRecord Contents;
			public string FinalPath;
			public string ExtraNodeName;
			public string CMakeTargetName;
			public bool AutoAddIncludes;
			/// <summary>
			/// Sources and headers go into the project's own folders rather than under its Source
			/// Files/Header Files filters (VirtualDirRecord.MergeIntoEditableProject).
			/// </summary>
			public bool BypassRootFilters;
		}

		public FolderImportWindow(ControllerImpl controller)
		{
			Controller = controller;
			DataContext = Controller;
			InitializeComponent();
			if (!string.IsNullOrEmpty(controller.PathInProject))
				Title += " into " + controller.PathInProject;
			CommonGUIPreferences.ManageWindowLocation(this, WindowLocationManager.WindowSizeLimits.DefaultSizeLimits, VisualGDB.Common_GUI.Tools.BasicWindowSettings.None);
		}

		public ControllerImpl Controller { get; }

		/// <summary>
		/// Shows the dialog for the folder (pathInProject: where in the project the files go) and
		/// returns the files found under the folder that the user confirmed, throwing
		/// OperationCanceledException unless the user confirmed.
		/// </summary>
		public static RunResult Run(RemoteHostSettings host, string folder, string pathInProject, CMakeContext cmake)
		{
			var window = new FolderImportWindow(new ControllerImpl(host, folder, pathInProject, cmake));
			if (!AppHost.ShowDialog(window).GetValueOrDefault())
				throw new OperationCanceledException();

			var controller = window.Controller;
			return new RunResult
			{
				Contents = controller.Contents,
				FinalPath = controller.Folder,
				ExtraNodeName = controller.PutUnderFolder && cmake == null ? controller.FolderName : null,
				CMakeTargetName = controller.TargetName,
				AutoAddIncludes = controller.AutoAddIncludes && !(cmake?.HideIncludeSetting ?? false),
				BypassRootFilters = controller.BypassRootFilters && cmake == null,
			};
		}

		/// <summary>
		/// The sources and headers (the files that CMakeProjectModel counts as such) of the folder
		/// and of its subfolders, by name; a subfolder without any is left out.
		/// </summary>
		public static VirtualDirRecord ScanFolder(string folder)
		{
			var record = new VirtualDirRecord { ShortName = Path.GetFileName(folder.TrimEnd('\\', '/')) };
			foreach (string subfolder in Directory.GetDirectories(folder).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
			{
				var subrecord = ScanFolder(subfolder);
				if (subrecord.CountFilesRecursively() > 0)
					record.Subdirs.Add(subrecord);
			}

			foreach (string file in Directory.GetFiles(folder).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
			{
				if (CMakeProjectModel.IsSourceFile(file))
					record.SourceFiles.Add(new VirtualDirRecord.FileRecord(file));
				else if (CMakeProjectModel.IsHeaderFile(file))
					record.HeaderFiles.Add(new VirtualDirRecord.FileRecord(file));
			}
			return record;
		}

		public class ControllerImpl : ObservableBase
		{
			readonly RemoteHostSettings _Host;
			readonly CMakeContext _CMake;
			string _Folder, _FolderName, _TargetName;
			bool _PutUnderFolder, _AutoAddIncludes = true, _BypassRootFilters;

			public ControllerImpl(RemoteHostSettings host, string folder, string pathInProject, CMakeContext cmake)
			{
				_Host = host;
				_CMake = cmake;
				_Folder = folder;
				_FolderName = Path.GetFileName((folder ?? "").TrimEnd('\\', '/'));
				_TargetName = cmake?.TargetName ?? _FolderName;
				PathInProject = pathInProject;
			}

			/// <summary>
			/// Where in the project the imported files go (the window's title names it).
			/// </summary>
			public string PathInProject { get; }

			public VirtualDirRecord Contents { get; private set; }

			public string Folder
			{
				get { return _Folder; }
				set { _Folder = value; OnPropertyChanged(nameof(Folder)); }
			}

			public bool PutUnderFolder
			{
				get { return _PutUnderFolder; }
				set { _PutUnderFolder = value; OnPropertyChanged(nameof(PutUnderFolder)); }
			}

			public string FolderName
			{
				get { return _FolderName; }
				set { _FolderName = value; OnPropertyChanged(nameof(FolderName)); }
			}

			public string TargetName
			{
				get { return _TargetName; }
				set { _TargetName = value; OnPropertyChanged(nameof(TargetName)); }
			}

			public bool AutoAddIncludes
			{
				get { return _AutoAddIncludes; }
				set { _AutoAddIncludes = value; OnPropertyChanged(nameof(AutoAddIncludes)); }
			}

			public bool BypassRootFilters
			{
				get { return _BypassRootFilters; }
				set { _BypassRootFilters = value; OnPropertyChanged(nameof(BypassRootFilters)); }
			}

			public Visibility VirtualFolderVisibility => _CMake == null ? Visibility.Visible : Visibility.Collapsed;
			public Visibility TargetNameVisibility => _CMake?.CreateNewTarget == true ? Visibility.Visible : Visibility.Collapsed;
			public Visibility IncludeSettingVisibility => _CMake != null && !_CMake.HideIncludeSetting ? Visibility.Visible : Visibility.Collapsed;

			/// <summary>
			/// Reads the folder's files; the error that keeps the dialog open, or null.
			/// </summary>
			public string Validate()
			{
				if (string.IsNullOrWhiteSpace(_Folder) || !Directory.Exists(_Folder))
					return _Host != null ? _Folder + " is not a folder on this computer; folders of " + _Host.HostName + " are imported from their copy here" : "Please select an existing folder";
				if (_CMake?.CreateNewTarget == true && string.IsNullOrWhiteSpace(_TargetName))
					return "Please specify the name of the new target";
				if (_PutUnderFolder && _CMake == null && string.IsNullOrWhiteSpace(_FolderName))
					return "Please specify the name of the virtual folder";
				Contents = ScanFolder(Path.GetFullPath(_Folder));
				if (Contents.CountFilesRecursively() == 0)
					return "No source or header files were found in " + _Folder;
				return null;
			}
		}

		private void Browse_Click(object sender, RoutedEventArgs e)
		{
			string folder = AppHost.GUIService.CommonDialogs.ShowOpenFolderDialog("Select a folder to import", Controller.Folder);
			if (folder != null)
				Controller.Folder = folder;
		}

		private void OKClicked(object sender, OKCancelBar.CancellableEventArgs e)
		{
			// The dialog stays open until the folder gives files to import.
			string error = Controller.Validate();
			if (error != null)
			{
				Dialogs2.ShowError(error);
				e.Cancel = true;
			}
		}
	}
}

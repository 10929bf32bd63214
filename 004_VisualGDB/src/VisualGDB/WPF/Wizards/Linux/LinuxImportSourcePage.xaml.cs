/*
 * Drives the wizard page that chooses whether the sources are in a local Windows directory or at a
 * path on the remote host, and how they appear in Solution Explorer. The controller is the page's
 * DataContext. SetCommonSettings injects the host accessor, the host-specific label, the
 * visibility of the Solution Explorer option and the initial local path. ExportSourceSettings
 * writes the chosen directory and mode into the caller's settings. Switching between local and
 * remote sources raises both the validity and the page-visibility events, so the wizard can
 * recheck inputs and decide which later pages to show.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using VisualGDB.Wizard.Linux;
using Dravidor.GUI.Portable.Dialogs;
using ZalmeZa.Commands;
using Dravidor.GUI.Portable.FilesAndLists;
using Dravidor.GUI.WPF.FilesAndLists;

namespace VisualGDB.WPF.Wizards.Linux
{
	/// <summary>
	/// Interaction logic for LinuxImportSourcePage.xaml
	/// </summary>
	public partial class LinuxImportSourcePage : UserControl
	{
		internal ControllerImpl Controller;
		public LinuxImportSourcePage()
		{
			InitializeComponent();
			DataContext = Controller = new ControllerImpl(this);
		}

		internal class ControllerImpl : WizardPageController
		{
			private const string PageName = "Source code location";
			readonly LinuxImportSourcePage _Control;
			public ControllerImpl(LinuxImportSourcePage control) : base(control, PageName)
			{
				_Control = control;
				// MaxTextWidth reads the control's ActualWidth. Re-announcing it on every resize
				// keeps text bound to it wrapped to the current width.
				control.SizeChanged += Control_SizeChanged;
			}

			private void Control_SizeChanged(object sender, SizeChangedEventArgs e)
			{
				OnPropertyChanged(nameof(MaxTextWidth));
			}

			public double MaxTextWidth
			{
				get
				{
					return _Control.ActualWidth;
				}
			}
			private string _LinuxSourcesText;
			public string LinuxSourcesText
			{
				get => _LinuxSourcesText;
				set { _LinuxSourcesText = value; OnPropertyChanged(nameof(LinuxSourcesText)); }
			}
			private SourceImportMode _SolutionExplorerMode;
			public SourceImportMode SolutionExplorerMode
			{
				get => _SolutionExplorerMode;
				// ImportWarning is derived from this mode, so its change is announced too.
				set { _SolutionExplorerMode = value; OnPropertyChanged(nameof(SolutionExplorerMode)); OnPropertyChanged(nameof(ImportWarning)); }
			}

			public string ImportWarning
			{
				get
				{
					switch (_SolutionExplorerMode)
					{
						case SourceImportMode.ImportWithSubdirs:
							return "All sources under the source directory will be imported to Solution Explorer, preserving the directory structure, even if they are not used by build. Adding new items to Solution Explorer will not automatically edit your Makefile.";
						case SourceImportMode.ImportPlain:
							return "All sources under the source directory will be imported to the root folder in Solution Explorer, even if they are not used by build. Adding new items to Solution Explorer will not automatically edit your Makefile.";
						case SourceImportMode.DoNotImport:
							return "No sources will be automatically imported to Solution Explorer. This will not affect building or debugging. Use Add->Existing Item to import the relevant sources manually.";
						default:
							// Any mode not listed produces an empty warning.
							return "";
					}
				}
			}



			bool _UseLocalSources;
			public bool UseLocalSources
			{
				get => _UseLocalSources;
				set
				{
					// Returning early on an unchanged value avoids raising the validity and
					// page-visibility events redundantly.
					if (_UseLocalSources == value)
						return;
					_UseLocalSources = value;
					OnPropertyChanged(nameof(UseLocalSources));
					OnPropertyChanged(nameof(UseRemoteSources));
					RaiseInputsValidChangedEvent();
					RaiseUpdatePageVisibilityEvent();
				}
			}

			/// <summary>
			/// Both flags are stored in one field, so local and remote can never both be selected.
			/// Setting either one goes through the UseLocalSources setter and its events.
			/// </summary>
			public bool UseRemoteSources
			{
				get => !_UseLocalSources;
				set { UseLocalSources = !value; }
			}

			string _LocalPath;
			public string LocalPath
			{
				get => _LocalPath;
				set { _LocalPath = value; OnPropertyChanged(nameof(LocalPath)); RaiseInputsValidChangedEvent(); }
			}

			string _RemotePath;
			public string RemotePath
			{
				get => _RemotePath;
				set { _RemotePath = value; OnPropertyChanged(nameof(RemotePath)); RaiseInputsValidChangedEvent(); }
			}

			Visibility _SolutionExplorerOptionVisibility;
			public Visibility SolutionExplorerOptionVisibility
			{
				get => _SolutionExplorerOptionVisibility;
				set { _SolutionExplorerOptionVisibility = value; OnPropertyChanged(nameof(SolutionExplorerOptionVisibility)); }
			}

			public void SetCommonSettings(RemoteHostSettings host, string projectDir, bool isAdvancedProjectSystem)
			{
				// Any accessor stored earlier under this key is replaced. A null host is still
				// wrapped and stored.
				_Control.Resources[ModelTransformerKeys.DefaultFSAccessor] = new HostSettingsPersister(host);
				var hostName = RemoteHostSettings.GetUserFriendlyComputerName(host);
				if (host != null && host.Transport == TransportType.LinuxSubsystem)
					LinuxSourcesText = "The sources are located under the Linux root filesystem";
				else
					LinuxSourcesText = "The sources are already on " + hostName;

				// The Solution Explorer import option is hidden for the advanced project system
				// and shown otherwise.
				SolutionExplorerOptionVisibility = isAdvancedProjectSystem ? Visibility.Collapsed : Visibility.Visible;
				LocalPath = projectDir;
			}

			/// <summary>
			/// Only the path for the selected kind is exported, so a RemotePath typed while local
			/// sources are chosen is dropped. Of importSettings, only SourceMode is written.
			/// </summary>
			public void ExportSourceSettings(LinuxImportedSourceIntermediateSettings settings, ref LinuxImportedProjectSettings importSettings)
			{
				settings.MainSourceDirectoryIsRemote = UseRemoteSources;
				if (UseRemoteSources)
					settings.MainSourceDirectory = RemotePath;
				else
					settings.MainSourceDirectory = LocalPath;
				importSettings.SourceMode = SolutionExplorerMode;
			}

			/// <summary>
			/// A local path must be non-empty and exist on this machine. A remote path is only
			/// checked for being non-empty, because this code cannot see the remote file system.
			/// </summary>
			public override string CheckInputsAndReturnErrorIfAny()
			{
				if (UseLocalSources)
				{
					if (string.IsNullOrEmpty(LocalPath))
						return "Please specify a valid Windows source directory";
					if (!Directory.Exists(LocalPath))
						return "Invalid or nonexistent source directory: " + LocalPath;
				}
				else if (string.IsNullOrEmpty(RemotePath))
					return "Please specify a valid Linux source directory";

				return null;
			}
		}
	}
}

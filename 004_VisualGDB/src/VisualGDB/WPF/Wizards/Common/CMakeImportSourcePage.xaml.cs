/*
 * Collects the settings for importing a CMake project into a wizard page controller, and turns
 * them into a CMakeProjectSettings object that is read from the Settings property. Initialize
 * picks the CMake executable and its stored default from the build host and toolchain, then fills
 * the target list. After that, each change to SourceDirectory goes through OnPropertyChanged: it
 * re-reads the top-level CMakeLists.txt for targets, re-checks for preset files and refreshes
 * input validity. CommitPage checks the local files only when the user moves forward with a
 * locally located CMake. The file selector's MapPath event converts between the directory shown in
 * the text box and the CMakeLists.txt path used by the browse dialog.
 */
using ZalmeZa.Commands;
using System;
using System.IO;
using System.Linq;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.WPF.Wizards.Linux.SourceDisposition;
using VisualGDB.Wizard.Linux;
using VisualGDB.Wizard.Toolchains;
using System.Windows.Controls;
using VisualGDB.Backend.Subsystems.Build;
using BSPEngine;
using Dravidor.GUI.Portable.Dialogs;
using ZalmeZa;
using Dravidor.GUI.Portable.FilesAndLists;
using Dravidor.GUI.WPF.FilesAndLists;
using MeldeTia.Tools;
using Dravidor.ProjectSystems.CMake;
using CppProjectEngine.Reconstructed;

namespace VisualGDB.WPF.Wizards.Common
{
	/// <summary>
	/// Interaction logic for CMakeImportSourcePage.xaml
	/// </summary>
	internal partial class CMakeImportSourcePage : UserControl
	{
		public CMakeImportSourcePage()
		{
			InitializeComponent();
			// One controller instance serves both as the XAML binding source and as the object the
			// wizard reads through Controller.
			DataContext = Controller = new ControllerImpl(this);
		}

		public ControllerImpl Controller { get; }

		private void FileSelector_MapPath(object sender, MapPathEventArgs e)
		{
			Controller.MapSourceDirPath(e);
		}

		public class ControllerImpl : WizardPageController
		{
			CMakeImportSourcePage _Control;
			RemoteHostSettings _BuildHost;
			string _MainSourceDirectory;
			string _ProjectDir;
			/// <summary>
			/// True only when Initialize had neither a valid build host nor a Cygwin toolchain;
			/// CommitPage runs its file checks only in that case.
			/// </summary>
			bool _UseLocalCMake;

			public ControllerImpl(CMakeImportSourcePage control) : base(control, "Import CMake Project")
			{
				_Control = control;
				// An unset default toolchain directory becomes an empty string rather than null.
				ToolchainFileInitialDirectory = AppHost.ActionRunner.Settings.CMake.DefaultCMakeToolchainDirectory ?? "";
				BuildSubdirectory = CMakeProject.DefaultBuildDirectory;
			}

			/// <summary>
			/// Sets up the CMake location, hosts and source directory, and fills the target list.
			/// The SourceDirectory assignment below already triggers UpdateTargetList through
			/// OnPropertyChanged, but it does so before _BuildHost and UseCMakeProjectSubsystem
			/// hold their new values. The explicit call at the end recomputes the targets and
			/// ImportPresets with the final state.
			/// </summary>
			public void Initialize(ToolchainDefinition toolchain, string projectDir, RemoteHostSettings buildHost, RemoteHostSettings deployHost, string deployDir, string mainSourceDirectory = null, bool useCmakeProjectSubsystem = false)
			{
				HostSettingsPersister.ApplyToResources(_Control.Resources, buildHost, null);
				_ProjectDir = projectDir;
				_UseLocalCMake = false;
				_DeployDir = deployDir;
				// A remote build host uses "cmake" from its PATH, and a Cygwin toolchain uses
				// cmake.exe next to its GCC. Any other case looks CMake up locally.
				if (RemoteHostSettings.IsValid(buildHost))
					CMakeLocation = CMakeLocationDefault = "cmake";
				else if (toolchain != null && toolchain.IsCygwin)
					CMakeLocation = CMakeLocationDefault = Path.Combine(Path.GetDirectoryName(toolchain.GCC), "cmake.exe");
				else
				{
					CMakeLocation = CcacheOptions.GetCMakePath(useCmakeProjectSubsystem ? CcacheOptions.CMakeLocatorFlag.Dedicated : CcacheOptions.CMakeLocatorFlag.None, CcacheOptions.LocateMode.Prompt);
					// The located path is what the user sees, but the macro is what Settings
					// stores unless CMakeOverridden is set.
					CMakeLocationDefault = "$(DRAVIDOR_CMAKE_PATH)";
					_UseLocalCMake = true;
				}

				_MainSourceDirectory = mainSourceDirectory;
				// A null main source directory leaves SourceDirectory as it was, and Settings then
				// leaves RelativeSourceDirectory null.
				if (mainSourceDirectory != null)
					SourceDirectory = mainSourceDirectory;
				_BuildHost = buildHost;
				_DeployHost = deployHost;
				UseCMakeProjectSubsystem = useCmakeProjectSubsystem;
				UpdateTargetList();
			}

			/// <summary>
			/// Targets are read from the local disk only. For a remote build host, and on any
			/// failure (including a null SourceDirectory or a missing CMakeLists.txt), the list
			/// holds just the placeholder. The placeholder is always appended last, so the first
			/// real target is selected. For example, targets "app" and "tests" give ["app",
			/// "tests", placeholder] with "app" selected.
			/// </summary>
			private void UpdateTargetList()
			{
				try
				{
					if (RemoteHostSettings.IsValid(_BuildHost))
					{
						AllTargets = new[] { SpecifyTargetLaterText };
					}
					else
					{
						var content = File.ReadAllText(Path.Combine(SourceDirectory, "CMakeLists.txt"));
						var cfg = new CMakeScriptReader(null, content);
						AllTargets = cfg.EnumTargets().EnsureNotNull().AppendSlow(SpecifyTargetLaterText).ToArray();
					}
				}
				catch
				{
					AllTargets = new[] { SpecifyTargetLaterText };
				}

				// ImportPresets is recomputed on each source directory change. Any earlier user
				// choice is overwritten, and the value is true only when the CMake project
				// subsystem is in use and a preset file exists.
				ImportPresets = UseCMakeProjectSubsystem && ArePresetFilesPresent();
				SelectedTarget = AllTargets?.FirstOrDefault();
			}

			/// <summary>
			/// Checks for either CMakePresets.json or CMakeUserPresets.json. On a remote build host
			/// it opens a connection for this single check and disposes it afterwards. A missing
			/// local directory or any exception counts as "not present".
			/// </summary>
			private bool ArePresetFilesPresent()
			{
				try
				{
					if (RemoteHostSettings.IsValid(_BuildHost))
					{
						using (var conn = AppHost.ActionRunner.Connections.Connect(_BuildHost, ConnectionMode.Default, null))
							return conn.FileExists(PathUtil2.Combine(SourceDirectory, "CMakePresets.json")) || conn.FileExists(PathUtil2.Combine(SourceDirectory, "CMakeUserPresets.json"));
					}
					else
					{
						if (!Directory.Exists(SourceDirectory))
							return false;
						return File.Exists(Path.Combine(SourceDirectory, "CMakePresets.json")) || File.Exists(Path.Combine(SourceDirectory, "CMakeUserPresets.json"));
                    }
				}
				catch(Exception)
				{
					return false;
				}
			}

			/// <summary>
			/// Placeholder shown in the target list. Settings maps it to a null MainCMakeTarget.
			/// </summary>
			private const string SpecifyTargetLaterText = "(Specify debugged file later)";

			protected override void OnPropertyChanged(string name)
			{
				base.OnPropertyChanged(name);
				switch (name)
				{
					// Only these two properties affect CheckInputsAndReturnErrorIfAny, so only
					// they raise the validity event.
					case nameof(SourceDirectory):
                        UpdateTargetList();
						RaiseInputsValidChangedEvent();
						break;
					case nameof(CMakeLocation):
						RaiseInputsValidChangedEvent();
						break;
				}
			}

			/// <summary>
			/// An exception thrown here, including OperationCanceledException from the toolchain
			/// file prompts, stops the commit before base.CommitPage runs. Going back skips all
			/// checks.
			/// </summary>
			public override void CommitPage(PageCommitMode commitMode)
			{
				if(commitMode == PageCommitMode.NextPageSelected && _UseLocalCMake)
				{
					if (string.IsNullOrEmpty(SourceDirectory))
						throw new Exception("Please specify the soruce directory");
					var toplevel = System.IO.Path.Combine(SourceDirectory, "CMakeLists.txt");
					if(!File.Exists(toplevel))
						throw new Exception("Missing " + toplevel);
					if (ExistingToolchainFile)
						CheckToolchainFile();
					// Repeats the preset check because the user may have set ImportPresets by hand
					// after the automatic detection.
					if(ImportPresets && !ArePresetFilesPresent())
						throw new Exception($"Missing CMakePresets.json or CMakeUserPresets.json in {SourceDirectory}");
				}

				base.CommitPage(commitMode);
			}

			/// <summary>
			/// An empty toolchain path only asks for confirmation. Otherwise the file is read from
			/// the build host or from the local disk, and its compiler cache entries are parsed.
			/// Parse errors are swallowed and leave both compilers null, so a malformed file leads
			/// to the same confirmation as a file that defines no compiler.
			/// </summary>
			private void CheckToolchainFile()
			{
				var file = ToolchainFile;
				if (string.IsNullOrEmpty(file))
				{
					if (!Dialogs2.AskYesNo("The existing toolchain file was not specified. Do you want to proceed without generating a toolchain file or referencing one?"))
						throw new OperationCanceledException();
					return;
				}
				string text;
				if (RemoteHostSettings.IsValid(_BuildHost))
					using (var conn = AppHost.ActionRunner.Connections.Connect(_BuildHost, ConnectionMode.Default, null))
					{
						text = conn.DownloadText(file);
						if (text == null)
							throw new Exception("Failed to read " + file);
					}
				else
				{
					if (!File.Exists(file))
						throw new Exception("Missing toolchain file: " + file);
					text = File.ReadAllText(file);
				}

				string c_compiler = null, cxx_compiler = null;
				try
				{
					using (var cfg = new CMakeScriptReader(file, text))
					{
						c_compiler = cfg.GetCacheEntry("CMAKE_C_COMPILER", true);
						cxx_compiler = cfg.GetCacheEntry("CMAKE_CXX_COMPILER", true);
						cfg.GetCacheEntry("CMAKE_SYSROOT", true);
					}
				}
				catch
				{ }

				// Confirmation is requested only when neither compiler is found; one of the two is
				// enough to continue silently.
				if(c_compiler == null && cxx_compiler == null && !Dialogs2.AskYesNo("CMake toolchain file does not define neither CMAKE_C_COMPILER nor CMAKE_CXX_COMPILER. VisualGDB will not be able to the toolchain from the toolchain file. Ignore and continue?"))
					throw new OperationCanceledException();
            }

            public LoadedBSP.ConfiguredMCU EmbeddedMCU { get; set; }

			private RawGCCSpecs TestParsedToolchain(ToolchainInfo toolchain)
			{
				using (var buildConn = AppHost.ActionRunner.Connections.Connect(_BuildHost, ConnectionMode.Default, null))
				using (var deployConn = AppHost.ActionRunner.Connections.Connect(_DeployHost, ConnectionMode.Default, null))
				{
					BuildLogSink resolver = new BuildLogSink();

					if(EmbeddedMCU != null)
						return BspContext.RunToolchainTest(new ConfigureOptions(buildConn, deployConn, resolver, toolchain, new ToolFlags(), _DeployDir, null, null, null, true), null, EmbeddedMCU)?.RawSpecs;
					else if(RemoteHostSettings.IsValid(_BuildHost) || RemoteHostSettings.IsValid(_DeployHost))
						return LinuxProjectSubsystem.TryToDetermineToolchainToolsAndMcuNonCached(new ConfigureOptions(buildConn, deployConn, resolver, toolchain, new ToolFlags(), _DeployDir, null, null, null, true))?.RawSpecs;
					else
						return WindowsProject.ParseAndCacheToolchainToolsAndMCU(new ConfigureOptions(buildConn, deployConn, resolver, toolchain, new ToolFlags(), _DeployDir, null, null, null, true))?.RawSpecs;
				}
			}

			string _DeployDir;
			RemoteHostSettings _DeployHost;
			RawGCCSpecs _DiscoveredSpecs;
			ManagedToolchain _ParsedToolchain;

			/// <summary>
			/// Builds a new settings object on each read. RelativeSourceDirectory is
			/// SourceDirectory relative to the main source directory. For remote hosts, both paths
			/// are first expanded against the project directory and the result gets forward
			/// slashes. For example, main C:\proj with source C:\proj\lib gives "lib".
			/// </summary>
			public CMakeProjectSettings Settings
			{
				get
				{	
					string rel = null;
					if(_MainSourceDirectory != null)
					{
						if (RemoteHostSettings.IsValid(_BuildHost))
						{
							rel = NativePath.GetRelativePath2(LinuxSourceDispositionPageControllerBase.ExpandUnixStyleProjectDir(_MainSourceDirectory, _ProjectDir), LinuxSourceDispositionPageControllerBase.ExpandUnixStyleProjectDir(SourceDirectory, _ProjectDir), false);
							rel = rel.Replace('\\', '/');
						}
						else
							rel = NativePath.GetRelativePath2(_MainSourceDirectory, SourceDirectory, false);
					}

					// A relative path of "." means the source is the main directory itself, which
					// is stored as an empty string.
					if (rel == ".")
						rel = "";

					// CMakeExecutable takes the typed location only when CMakeOverridden is set,
					// and otherwise takes the default chosen in Initialize. The environment text
					// is parsed by ModifiedEnvirionment.FromSingleString.
					var result = new CMakeProjectSettings()
					{
						CMakeExecutable = CMakeOverridden ? CMakeLocation : CMakeLocationDefault,
						MakeCommandTemplateEnvironment = ModifiedEnvirionment.FromSingleString(Environment),
						DebugBuildSettings = DebugSubdirectory,
						DebugConfigurationType = DebugBuildType,
						ReleaseBuildSettings = ReleaseSubdirectory,
						ReleaseConfigurationType = ReleaseBuildType,
						MainCMakeTarget = SelectedTarget == SpecifyTargetLaterText ? null : SelectedTarget,
						ExportCompileCommands = ExportBuildCommandLines,
						RelativeSourceDirectory = rel,
					};
					// With the CMake project subsystem, the single BuildSubdirectory replaces the
					// separate Debug and Release subdirectories, and the presets flag is passed on
					// only here.
					if(_UseCMakeProjectSubsystem)
					{
						result.DebugBuildSettings = result.ReleaseBuildSettings = BuildSubdirectory;
						result.LoadCMakePresets = ImportPresets;
					}

					// With "existing toolchain file" selected and no path given, toolchain file
					// generation is disabled. A given path is stored relative to SourceDirectory,
					// with forward slashes for a remote build host.
					if (ExistingToolchainFile)
					{
						if (string.IsNullOrEmpty(ToolchainFile))
							result.DisableToolchainFile = true;
						else
						{
							var absolute = NativePath.GetRelativePath2(SourceDirectory, ToolchainFile, false);
							if (RemoteHostSettings.IsValid(_BuildHost))
								absolute = absolute.Replace('\\', '/');
							result.ExistingToolchainFile = absolute;
							result.ToolchainOverride = _ParsedToolchain;
						}
					}
					return result;
				}
			}

			/// <summary>
			/// Returns specs only when an existing toolchain file is used, and null otherwise.
			/// </summary>
			public RawGCCSpecs SpecsOverride
			{
				get
				{
					if (ExistingToolchainFile)
						return _DiscoveredSpecs;
					else
						return null;
				}
			}

			/// <summary>
			/// Runs whenever the validity event is raised. It checks only for empty fields; file
			/// existence is left to CommitPage.
			/// </summary>
			public override string CheckInputsAndReturnErrorIfAny()
			{
				if (string.IsNullOrEmpty(SourceDirectory))
					return "Please specify the directory with CMakeLists.txt";
				if (string.IsNullOrEmpty(CMakeLocation))
					return "Please specify the path to CMake executable";
				return null;
			}

			public string SourceRootDirectory { get { return SourceDirectory; } }

			/// <summary>
			/// TextBoxToBrowse expands the project directory macros and appends \CMakeLists.txt, so
			/// the browse dialog opens at the file. The reverse direction strips the file name. For
			/// example, local C:\src\app\CMakeLists.txt becomes C:\src\app. For a remote host, the
			/// Unix form of the project directory is also replaced with $(ProjectDirUnixStyle). On
			/// any error the finally block writes back the path as it stood when the error
			/// occurred.
			/// </summary>
			internal void MapSourceDirPath(MapPathEventArgs e)
			{
				string path = e.Path;
				try
				{
					if (e.Direction == PathMapDirection.TextBoxToBrowse)
						path = LinuxSourceDispositionPageControllerBase.ExpandUnixStyleProjectDir(path, _ProjectDir) + "\\CMakeLists.txt";
					else if (RemoteHostSettings.IsValid(_BuildHost))
					{
						path = PathUtil2.ParentDirectory(path);
						if (_ProjectDir != null)
							path = path.Replace(BuildLogSink.WinPathToUnix(_ProjectDir), "$(ProjectDirUnixStyle)");
					}
					else
						path = Path.GetDirectoryName(path);
				}
				catch
				{ }
				finally
				{
					e.Path = path;
				}
			}

			string _BuildSubdirectory;
			/// <summary>
			/// Applied to both build configurations only when the CMake project subsystem is used;
			/// initialized from CMakeProject.DefaultBuildDirectory.
			/// </summary>
			public string BuildSubdirectory
			{
				get => _BuildSubdirectory;
				set
				{
					_BuildSubdirectory = value;
					OnPropertyChanged(nameof(BuildSubdirectory));
				}
			}

			bool _ImportPresets;
			public bool ImportPresets
			{
				get => _ImportPresets;
				set
				{
					_ImportPresets = value;
					OnPropertyChanged(nameof(ImportPresets));
				}
			}



			string _SourceDirectory;
			/// <summary>
			/// Setting this re-reads the targets and the preset state through OnPropertyChanged.
			/// </summary>
			public string SourceDirectory
			{
				get => _SourceDirectory;
				set
				{
					_SourceDirectory = value;
					OnPropertyChanged(nameof(SourceDirectory));
				}
			}

			/// <summary>
			/// Used as DebugBuildSettings unless the CMake project subsystem replaces it with
			/// BuildSubdirectory.
			/// </summary>
			string _DebugSubdirectory = "Debug";
			public string DebugSubdirectory
			{
				get => _DebugSubdirectory;
				set
				{
					_DebugSubdirectory = value;
					OnPropertyChanged(nameof(DebugSubdirectory));
				}
			}

			string _ReleaseSubdirectory = "Release";
			public string ReleaseSubdirectory
			{
				get => _ReleaseSubdirectory;
				set
				{
					_ReleaseSubdirectory = value;
					OnPropertyChanged(nameof(ReleaseSubdirectory));
				}
			}

			string _ToolchainFileInitialDirectory;
			public string ToolchainFileInitialDirectory
			{
				get => _ToolchainFileInitialDirectory;
				set
				{
					_ToolchainFileInitialDirectory = value;
					OnPropertyChanged(nameof(ToolchainFileInitialDirectory));
				}
			}

			string _ToolchainFile;
			public string ToolchainFile
			{
				get => _ToolchainFile;
				set
				{
					_ToolchainFile = value;
					OnPropertyChanged(nameof(ToolchainFile));
				}
			}

			bool _ExistingToolchainFile;
			public bool ExistingToolchainFile
			{
				get =>_ExistingToolchainFile;
				set
				{
					_ExistingToolchainFile = value;
					OnPropertyChanged(nameof(ExistingToolchainFile));
				}
			}

			string _CMakeLocation;
			public string CMakeLocation
			{
				get =>_CMakeLocation;
				set
				{
					_CMakeLocation = value;
					OnPropertyChanged(nameof(CMakeLocation));
				}
			}

			bool _CMakeOverridden;
			/// <summary>
			/// Selects between CMakeLocation and CMakeLocationDefault when Settings is built.
			/// </summary>
			public bool CMakeOverridden
			{
				get => _CMakeOverridden;
				set
				{
					_CMakeOverridden = value;
					OnPropertyChanged(nameof(CMakeOverridden));
				}
			}

			string _Environment;
			public string Environment
			{
				get => _Environment;
				set
				{
					_Environment = value;
					OnPropertyChanged(nameof(Environment));
				}
			}

			SourceImportMode _SourceImportMode;
			public SourceImportMode SourceImportMode
			{
				get => _SourceImportMode;
				set
				{
					_SourceImportMode = value;
					OnPropertyChanged(nameof(SourceImportMode));
				}
			}

			/// <summary>
			/// Defaults: Debug builds use DEBUG, and Release builds use RELWITHDEBINFO.
			/// </summary>
			CMakeBuildSubsystemSettings.CMakeBuildType _DebugBuildType = CMakeBuildSubsystemSettings.CMakeBuildType.DEBUG;
			public CMakeBuildSubsystemSettings.CMakeBuildType DebugBuildType
			{
				get =>_DebugBuildType;
				set
				{
					_DebugBuildType = value;
					OnPropertyChanged(nameof(DebugBuildType));
				}
			}

			CMakeBuildSubsystemSettings.CMakeBuildType _ReleaseBuildType = CMakeBuildSubsystemSettings.CMakeBuildType.RELWITHDEBINFO;
			public CMakeBuildSubsystemSettings.CMakeBuildType ReleaseBuildType
			{
				get => _ReleaseBuildType;
				set
				{
					_ReleaseBuildType = value;
					OnPropertyChanged(nameof(ReleaseBuildType));
				}
			}

			string[] _AllTargets;
			/// <summary>
			/// Filled only by UpdateTargetList; it always contains at least the placeholder.
			/// </summary>
			public string[] AllTargets
			{
				get => _AllTargets;
				set
				{
					_AllTargets = value;
					OnPropertyChanged(nameof(AllTargets));
				}
			}

			string _SelectedTarget;
			public string SelectedTarget
			{
				get => _SelectedTarget;
				set
				{
					_SelectedTarget = value;
					OnPropertyChanged(nameof(SelectedTarget));
				}
			}

			bool _UseCMakeProjectSubsystem;
			public bool UseCMakeProjectSubsystem
			{
				get => _UseCMakeProjectSubsystem;
				set
				{
					_UseCMakeProjectSubsystem = value;
					OnPropertyChanged(nameof(UseCMakeProjectSubsystem));
				}
			}

			/// <summary>
			/// Passed to ExportCompileCommands; it is on unless the user clears it.
			/// </summary>
			bool _ExportBuildCommandLines = true;
			public bool ExportBuildCommandLines
			{
				get => _ExportBuildCommandLines;
				set
				{
					_ExportBuildCommandLines = value;
					OnPropertyChanged(nameof(ExportBuildCommandLines));
				}
			}

			string _CMakeLocationDefault;
			/// <summary>
			/// Stored into the settings when CMake is not overridden; it may be a macro rather than
			/// a real path.
			/// </summary>
			public string CMakeLocationDefault
			{
				get => _CMakeLocationDefault;
				set
				{
					_CMakeLocationDefault = value;
					OnPropertyChanged(nameof(CMakeLocationDefault));
				}
			}
		}
	}
}

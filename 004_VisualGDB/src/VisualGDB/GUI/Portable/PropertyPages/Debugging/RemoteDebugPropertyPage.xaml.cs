/*
 * Backs the remote debug settings page: GDB launch, sudo, library path, deployment, terminal and
 * X11 options, edited through ControllerImpl properties and copied to and from a
 * RemoteDebugSubsystemSettings object. The Stub factory creates the page and then calls
 * TryUpdateProjectContext. That call stores the project and configuration and fills
 * context-derived values such as the host user names and whether this is an advanced CMake
 * project. The stored project is what lets import and export reach the CMake mode settings, and
 * what lets VerifyDeploymentSettings list deployed items. Most property changes reach the host as
 * SettingsChanged through the OnPropertyChanged override.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Debugging;
using ZalmeZa.Commands;
using System.Linq;
using Dravidor.GUI.Portable.Converters;
using ZalmeZa;
using DebugSubsystem = VisualGDB.Backend.Subsystems.Debugging.RemoteDebugSubsystemSettings;
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.Controls.Basic;

namespace VisualGDB.GUI.Portable.PropertyPages.Debugging
{
	partial class RemoteDebugPropertyPage
	{
		public ControllerImpl Controller { get; }

		public RemoteDebugPropertyPage()
		{
			Controller = new ControllerImpl(this);
			InitializeComponent();
		}

		public class ControllerImpl : ObservableBase, IComponentHost2
		{
			public UIElement WPFControl { get; }

			public ControllerImpl(RemoteDebugPropertyPage page)
			{
				WPFControl = page;
				// The terminal program starts at "xterm" until ImportSettings replaces its
				// effective value. Its changes are forwarded as SettingsChanged here because they
				// never pass through this class's OnPropertyChanged.
				CustomTerminalProgram = new GatedTextValue("xterm");
				CustomTerminalProgram.PropertyChanged += (s, e) => SettingsChanged?.Invoke(this, EventArgs.Empty);
			}

			#region Settings properties

			private SessionLayout _DebugLayout;
			private bool _UseCtrlBreak;
			private bool _BuildOnWindows;
			private bool _NeedsDeployment;
			private bool _UseSudo;
			private VisualGDBProjectHelpers.GDBLaunchParameters _GDBLaunch;
			private VisualGDBProjectHelpers.X11Mode _X11Mode;
			private string _UserName;
			private string _LDLibraryPath;
			private DebugSubsystem.DeploymentCondition _DeploymentMode;
			private string _DeploymentTargetPath;
			private string _AdvancedDeploymentDirectory;
			private bool _DeployWhenLaunchedWithoutDebugging;
			private bool _StripDebugSymbolsDuringDeployment;
			private bool _RunLiveMemoryAgentWithSudo;
			private string _DeploymentSourcePath;
			private bool _KeepOutputWindow;
			private bool _IsAdvancedCMakeProject;
			private bool _SetLDLibraryPathFromDependentArtifacts;

			public bool InstallVisibility => true;
            public PropertyPageAutoSizeMode AutoSizeMode => PropertyPageAutoSizeMode.DockOnTopAndPlaceInsideScrollViewer;
            public event SettingsChangedHandler SettingsChanged;

			protected override void OnPropertyChanged(string name)
			{
				base.OnPropertyChanged(name);
				// The five excluded names are set from the project context or are derived
				// visibility flags, so changing them does not count as a settings edit. Every
				// other property raises SettingsChanged here.
				if (name != nameof(BuildOnWindows) && name != nameof(NeedsDeployment)
					&& name != nameof(IsAdvancedCMakeProject) && name != nameof(ShowRegularDeploymentPaths)
					&& name != nameof(ShowAdvancedDeploymentSettings))
					SettingsChanged?.Invoke(this, EventArgs.Empty);
			}

			/// <summary>
			/// Where to show the debugging output
			/// </summary>
			public SessionLayout DebugLayout
			{
				get { return _DebugLayout; }
				// Filled by TryUpdateProjectContext from the build and debug hosts; ExportSettings
				// never writes it back.
				set { _DebugLayout = value; OnPropertyChanged(nameof(DebugLayout)); }
			}

			/// <summary>
			/// Generate CTRL+BREAK instead of CTRL+C when interrupting the process
			/// </summary>
			public bool UseCtrlBreak
			{
				get { return _UseCtrlBreak; }
				set { _UseCtrlBreak = value; OnPropertyChanged(nameof(UseCtrlBreak)); SettingsChanged?.Invoke(this, EventArgs.Empty); }
			}

			/// <summary>
			/// Parameters of GDB launch
			/// </summary>
			public VisualGDBProjectHelpers.GDBLaunchParameters GDBLaunch
			{
				get { return _GDBLaunch; }
				set { _GDBLaunch = value?.Clone(); OnPropertyChanged(nameof(GDBLaunch)); SettingsChanged?.Invoke(this, EventArgs.Empty); }
			}

			public bool BuildOnWindows
			{
				get { return _BuildOnWindows; }
				// BuildOnWindows and NeedsDeployment come from the project context and are
				// excluded from SettingsChanged in OnPropertyChanged.
				set { _BuildOnWindows = value; OnPropertyChanged(nameof(BuildOnWindows)); }
			}

			public bool NeedsDeployment
			{
				get { return _NeedsDeployment; }
				set { _NeedsDeployment = value; OnPropertyChanged(nameof(NeedsDeployment)); }
			}

			public bool UseSudo
			{
				get { return _UseSudo; }
				set { _UseSudo = value; OnPropertyChanged(nameof(UseSudo)); }
			}
			/// <summary>
			/// UserName is shown only for display: TryUpdateProjectContext joins the host user
			/// names into it, and ExportSettings never writes it.
			/// </summary>
			public string UserName { get { return _UserName; } set { _UserName = value; OnPropertyChanged(nameof(UserName)); } }
			public string LDLibraryPath { get { return _LDLibraryPath; } set { _LDLibraryPath = value; OnPropertyChanged(nameof(LDLibraryPath)); } }

			public DebugSubsystem.DeploymentCondition DeploymentMode
			{
				get { return _DeploymentMode; }
				// ShowRegularDeploymentPaths and ShowAdvancedDeploymentSettings depend on
				// DeploymentMode, so their bound visibility is refreshed here.
				set { _DeploymentMode = value; OnPropertyChanged(nameof(DeploymentMode)); OnPropertyChanged(nameof(ShowRegularDeploymentPaths)); OnPropertyChanged(nameof(ShowAdvancedDeploymentSettings)); }
			}

			public string DeploymentTargetPath
			{
				get { return _DeploymentTargetPath; }
				set { _DeploymentTargetPath = value; OnPropertyChanged(nameof(DeploymentTargetPath)); }
			}

			public bool DeployWhenLaunchedWithoutDebugging
			{
				get { return _DeployWhenLaunchedWithoutDebugging; }
				set { _DeployWhenLaunchedWithoutDebugging = value; OnPropertyChanged(nameof(DeployWhenLaunchedWithoutDebugging)); }
			}
			
			public bool StripDebugSymbolsDuringDeployment
			{
				get { return _StripDebugSymbolsDuringDeployment; }
				set { _StripDebugSymbolsDuringDeployment = value; OnPropertyChanged(nameof(StripDebugSymbolsDuringDeployment)); }
			}

			public bool HasLiveWatch => true;
			public bool RunLiveMemoryAgentWithSudo
			{
				get { return _RunLiveMemoryAgentWithSudo; }
				set { _RunLiveMemoryAgentWithSudo = value; OnPropertyChanged(nameof(RunLiveMemoryAgentWithSudo)); }
			}

			public string DeploymentSourcePath
			{
				get { return _DeploymentSourcePath; }
				// Set from the project source directory in TryUpdateProjectContext and not
				// exported.
				set { _DeploymentSourcePath = value; OnPropertyChanged(nameof(DeploymentSourcePath)); }
			}

			public GatedTextValue CustomTerminalProgram { get; }

			public bool KeepOutputWindow
			{
				get { return _KeepOutputWindow; }
				set { _KeepOutputWindow = value; OnPropertyChanged(nameof(KeepOutputWindow)); }
			}

			public bool IsAdvancedCMakeProject
			{
				get { return _IsAdvancedCMakeProject; }
				// Like DeploymentMode, this refreshes both derived visibility flags, because they
				// read this value.
				set { _IsAdvancedCMakeProject = value; OnPropertyChanged(nameof(IsAdvancedCMakeProject)); OnPropertyChanged(nameof(ShowRegularDeploymentPaths)); OnPropertyChanged(nameof(ShowAdvancedDeploymentSettings)); }
			}
			/// <summary>
			/// The two flags are never both true. With DeploymentMode Never both are false;
			/// otherwise an advanced CMake project shows the advanced settings, and any other
			/// project shows the regular paths.
			/// </summary>
			public bool ShowRegularDeploymentPaths => (DeploymentMode != DebugSubsystem.DeploymentCondition.Never) && !IsAdvancedCMakeProject;
			public bool ShowAdvancedDeploymentSettings => (DeploymentMode != DebugSubsystem.DeploymentCondition.Never) && IsAdvancedCMakeProject;

			public VisualGDBProjectHelpers.X11Mode X11Mode
			{
				get { return _X11Mode; }
				set { _X11Mode = value; OnPropertyChanged(nameof(X11Mode)); }
			}

			public string AdvancedDeploymentDirectory
			{
				get { return _AdvancedDeploymentDirectory; }
				set { _AdvancedDeploymentDirectory = value; OnPropertyChanged(nameof(AdvancedDeploymentDirectory)); }
			}

			public bool SetLDLibraryPathFromDependentArtifacts
			{
				get { return _SetLDLibraryPathFromDependentArtifacts; }
				set { _SetLDLibraryPathFromDependentArtifacts = value; OnPropertyChanged(nameof(SetLDLibraryPathFromDependentArtifacts)); }
			}


			#endregion

			public void ExportSettings(object settingsObject, BuildEventArgs ectx)
			{
				var settings = settingsObject.CastToReferenceType<DebugSubsystem>();
				settings.LaunchGDBSettings = GDBLaunch;
				settings.GenerateCtrlBreakInsteadOfCtrlC = UseCtrlBreak;
				settings.RunGDBUnderSudo = UseSudo;
				settings.LdLibraryPath = LDLibraryPath;
				settings.DeploymentTargetPath = DeploymentTargetPath;
				settings.DeploymentMode = DeploymentMode;
				settings.DeployWhenLaunchedWithoutDebugging = DeployWhenLaunchedWithoutDebugging;
				settings.StripDebugSymbolsDuringDeployment = StripDebugSymbolsDuringDeployment;
				settings.KeepConsoleAfterExit = KeepOutputWindow;
				// Only the terminal program's EffectiveValue is stored.
				settings.CustomTerminalProgram = CustomTerminalProgram.EffectiveValue;
				settings.X11WindowMode = X11Mode;
				
				// These two settings belong to the CMake project's mode settings (kept in its
				// build settings), not the debug settings object. They are skipped when
				// TryUpdateProjectContext has not run yet or the project is not a CMake project.
				if(GetCMakeModeSettings() is var modeSettings && modeSettings != null)
				{
					modeSettings.DeploymentDirectory = AdvancedDeploymentDirectory;
					modeSettings.SetLDLibraryPathFromDependentArtifacts = SetLDLibraryPathFromDependentArtifacts;
				}

				settings.RunLiveMemoryAgentAsRoot = RunLiveMemoryAgentWithSudo;
			}

			public void ImportSettings(object settingsObject, object pendingChanges)
			{
				var settings = settingsObject.CastToReferenceType<DebugSubsystem>();
				// Assigning through the setters raises PropertyChanged for each loaded value. It
				// also raises SettingsChanged for each one except the excluded names.
				GDBLaunch = settings.LaunchGDBSettings;
				UseCtrlBreak = settings.GenerateCtrlBreakInsteadOfCtrlC;
				UseSudo = settings.RunGDBUnderSudo;
				LDLibraryPath = settings.LdLibraryPath;
				DeploymentTargetPath = settings.DeploymentTargetPath;
				// Setting DeploymentMode also refreshes both deployment visibility flags.
				DeploymentMode = settings.DeploymentMode;
				DeployWhenLaunchedWithoutDebugging = settings.DeployWhenLaunchedWithoutDebugging;
				StripDebugSymbolsDuringDeployment = settings.StripDebugSymbolsDuringDeployment;
				KeepOutputWindow = settings.KeepConsoleAfterExit;
				CustomTerminalProgram.EffectiveValue = settings.CustomTerminalProgram;
				X11Mode = settings.X11WindowMode;
				
				// Relies on _Project from TryUpdateProjectContext. Without CMake mode settings,
				// the two advanced values keep whatever they held before.
				if(GetCMakeModeSettings() is var modeSettings && modeSettings != null)
				{
					AdvancedDeploymentDirectory = modeSettings.DeploymentDirectory;
					SetLDLibraryPathFromDependentArtifacts = modeSettings.SetLDLibraryPathFromDependentArtifacts;
				}

				RunLiveMemoryAgentWithSudo = settings.RunLiveMemoryAgentAsRoot;
			}

			private ProjectConfiguration _ProjectContext;
			/// <summary>
			/// Both fields are set only by TryUpdateProjectContext, and GetCMakeModeSettings and
			/// VerifyDeploymentSettings read them.
			/// </summary>
			private BuildTarget3 _Project;

			/// <summary>
			/// The mode settings of the CMake project that the page edits (CMakeProject's
			/// ProjectModeSettings); null for another kind of project.
			/// </summary>
			VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings.CMakeProjectModeSettings GetCMakeModeSettings()
				=> ((_Project?.GetExposedObject() as CMakeProjectModel)?.ProjectSettings.Build as VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings)?.ProjectModeSettings;

			public bool TryUpdateProjectContext(ProjectConfiguration newProjectContext, RouteEntry ctx2)
			{
				_ProjectContext = newProjectContext;
				// ctx2.Source becomes the project that GetCMakeModeSettings and
				// VerifyDeploymentSettings later read.
				_Project = ctx2.Source;

				newProjectContext.RegisterPathServices((WPFControl as UserControl).Resources, null, true);
				// BuildOnWindows is true exactly when the build host does not pass
				// RemoteHostSettings.IsValid.
				BuildOnWindows = !RemoteHostSettings.IsValid(newProjectContext.BuildHost);
				NeedsDeployment = newProjectContext.NeedsDeployment;
				DebugLayout = new SessionLayout(newProjectContext.BuildHost, newProjectContext.DebugHost, false);
				// Distinct merges a shared account. A build user "dev" and a debug user "dev" show
				// as "dev", while "dev" and "root" show as "dev/root".
				var users = new[] { newProjectContext.BuildHost, newProjectContext.DebugHost }.Select(x => x.UserName).Distinct();
				UserName = string.Join("/", users);
				DeploymentSourcePath = newProjectContext.ProjectSourceDirectory;
				// Any CMake info in the IDE info marks the project as advanced CMake, which
				// switches which deployment controls are shown.
				IsAdvancedCMakeProject = newProjectContext.IdeInfo?.CMakeInfo != null;
				return true;
			}

			internal void VerifyDeploymentSettings()
			{
				// Needs TryUpdateProjectContext to have run first, since this reads _Project and
				// _ProjectContext.
				var profile = DebugInfoBuilder.GetDebuggingInfo(_Project, _ProjectContext.ProjectSettings);
				// Build log output is forwarded to Diagnostics2.Log. The using blocks dispose the
				// launch context first and the parser last.
				using (var glsp = new BuildLogParser(new BuildLogSinks.ForwardingBuildLogSink(Diagnostics2.Log), BuildLogContext.Default, null, null))
				using (var debugger = new DebugLaunchContext(_ProjectContext.ProjectSettings, AppHost.ActionRunner.Connections, new GDBSessionLaunchOptions(profile), glsp, LaunchMode.Default, PathSegments.ContextKind.Default))
				{
					// Deployed items come only from a RemoteGdbSession in q; any other value, or
					// null, gives an empty array.
					var items = (debugger.q as RemoteGdbSession)?.GetDeployedItems() ?? new DeploymentModel.DeployedItemSummary[0];
					if (items.Length == 0)
						Dialogs2.ShowMessage("The project is not configured to deploy any targets");
					// The list window still opens after the empty-list message, in that case with
					// no items.
					DeployedArtifactListWindow.Run(items);
				}
			}
		}

		private void VerifyDeployment_Click(object sender, RoutedEventArgs e)
		{
			// Any exception from the check is shown in a dialog rather than escaping the click
			// handler.
			try { Controller.VerifyDeploymentSettings(); } catch(Exception ex) { Dialogs2.ShowException(ex); }
		}

		private void ShowHelp_Click(object sender, RoutedEventArgs e)
		{
			HelpTopics.OpenHelpTopic(HelpTopics.HelpTopic.LinuxDebugger);
		}

		internal class Stub : SettingsCaster.PropertyPageFactoryBase, IPropertyPageDescriptor
		{
			public int SortOrder => 3145728;
			public ProjectPropertyPageIcon Icon => ProjectPropertyPageIcon.LinuxDebug;
			public string Title => "Debug settings";

			public IComponentHost2 CreatePropertyPage(ProjectConfiguration newProjectContext, RouteEntry ctx2)
			{
				var ctrl = new RemoteDebugPropertyPage().Controller;
				// The context is applied before returning, so _Project is already set when
				// ImportSettings or VerifyDeploymentSettings run afterwards.
				ctrl.TryUpdateProjectContext(newProjectContext, ctx2);
				return ctrl;
			}
		}
	}
}

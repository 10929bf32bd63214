/*
 * Drives a wizard page that takes a local source directory, build and clean command lines,
 * environment entries, a build directory and an optional program to debug, and turns them into
 * imported-project settings. The UserControl creates one ControllerImpl and makes it the
 * DataContext, so bound controls and the button and file-selector handlers all work on the same
 * controller state. SetCommonSettings has to run before a build can be cooked, because it supplies
 * the toolchain and build host that CookBuildCommand needs. Edits to SourceDirectory flow through
 * OnPropertyChanged into the build directory and the browse folder for the debugged program.
 * ExportSettings reads the final state and writes macro-based commands and paths into the caller's
 * settings.
 */
using Dravidor.GUI.Portable.Dialogs;
using ZalmeZa.Commands;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Wizard.Linux;
using Dravidor.GUI.Portable.FilesAndLists;
using Dravidor.GUI.WPF.FilesAndLists;
using MeldeTia.Tools;

namespace VisualGDB.WPF.Wizards.Linux
{
	/// <summary>
	/// Interaction logic for LinuxImportCrossPage.xaml
	/// </summary>
	partial class LinuxImportCrossPage : UserControl
	{
		public LinuxImportCrossPage()
		{
			InitializeComponent();
			// Assigning one instance to both DataContext and Controller means the XAML bindings
			// and the code-behind handlers share a single state.
			DataContext = Controller = new ControllerImpl(this);
		}

		public ControllerImpl Controller { get; }

        private void RunBuildCommand(object sender, RoutedEventArgs e) => Controller.RunBuildCommand();

        public  class ControllerImpl : WizardPageController
        {
            LinuxImportCrossPage _Control;

            public ControllerImpl(LinuxImportCrossPage control) : base(control, "Building and debugging")
            {
                _Control = control;
                // The working directory starts as a macro, not a path. SetCommonSettings later
                // puts the concrete deploy directory into WorkingDirectoryDefault.
                WorkingDirectory = "$(DeployDir)";
            }

            /// <summary>
            /// Returns null when the page is valid. The source directory must be non-empty and
            /// exist on the local disk. A debugged program is required only while
            /// IsDebuggedExecutableUnknown is false. OnPropertyChanged raises
            /// RaiseInputsValidChangedEvent for every property this depends on, so the check reruns
            /// after each relevant edit.
            /// </summary>
            public override string CheckInputsAndReturnErrorIfAny()
            {
                if (string.IsNullOrEmpty(SourceDirectory) || !System.IO.Directory.Exists(SourceDirectory))
                    return "Please select a valid source directory";

                if (!IsDebuggedExecutableUnknown)
                {
                    if (string.IsNullOrEmpty(DebuggedExecutable))
                        return "Please select a program to debug or enable the 'ask me later' option.";
                }

                return null;
            }

            /// <summary>
            /// Stays null until SetCommonSettings runs. While it is null, CookBuildCommand returns
            /// null.
            /// </summary>
            VisualGDB.Backend.NewToolchainEngine.ManagedToolchain _Toolchain;

            public override void PreparePage(PageActivationMode activationMode)
            {
                base.PreparePage(activationMode);
                // The pending-actions dialog appears only on a normal page activation. Other
                // activation modes skip it.
                if (activationMode == PageActivationMode.PageShownNormally && AppHost.ActionRunner.HasPendingActions)
                    Dialogs2.ShowPendingActions();
            }


            private SourceImportMode _SourceImportMode;
            public SourceImportMode SourceImportMode
            {
                get => _SourceImportMode;
                set { _SourceImportMode = value; OnPropertyChanged(nameof(SourceImportMode)); }
            }

            private string _SourceDirectory;
            public string SourceDirectory
            {
                get => _SourceDirectory;
                set { _SourceDirectory = value; OnPropertyChanged(nameof(SourceDirectory)); }
            }

            private string _DebuggedExecutableInitialDirectory;
            public string DebuggedExecutableInitialDirectory
            {
                get => _DebuggedExecutableInitialDirectory;
                set { _DebuggedExecutableInitialDirectory = value; OnPropertyChanged(nameof(DebuggedExecutableInitialDirectory)); }
            }

            private string _DebuggedExecutable;
            public string DebuggedExecutable
            {
                get => _DebuggedExecutable;
                set { _DebuggedExecutable = value; OnPropertyChanged(nameof(DebuggedExecutable)); }
            }

            /// <summary>
            /// This value has no setter, so the IsDebuggedExecutableUnknown setter raises change
            /// notifications for both names to keep bindings to either one in step.
            /// </summary>
            public bool IsDebuggedExecutableKnown { get => !IsDebuggedExecutableUnknown; }

            private bool _IsDebuggedExecutableUnknown;
            public bool IsDebuggedExecutableUnknown
            {
                get => _IsDebuggedExecutableUnknown;
                set
                {
                    _IsDebuggedExecutableUnknown = value;
                    OnPropertyChanged(nameof(IsDebuggedExecutableUnknown));
                    OnPropertyChanged(nameof(IsDebuggedExecutableKnown));
                }
            }

            /// <summary>
            /// Every property setter calls this after storing its value. A new SourceDirectory
            /// overwrites any BuildDirectory typed earlier. Setting BuildDirectory re-enters this
            /// method, which moves the browse folder. For example, SourceDirectory C:\src sets
            /// BuildDirectory to C:\src, then DebuggedExecutableInitialDirectory to C:\src, then
            /// BuildDirectoryDefault to C:\src.
            /// </summary>
            protected override void OnPropertyChanged(string name)
            {
                base.OnPropertyChanged(name);
                if (name == nameof(SourceDirectory))
                {
                    // The chained assignment evaluates right to left. BuildDirectory is set first
                    // and runs its own branch below, and BuildDirectoryDefault is set after it.
                    BuildDirectoryDefault = BuildDirectory = SourceDirectory;
                    RaiseInputsValidChangedEvent();
                }
                else if (name == nameof(BuildDirectory))
                {
                    DebuggedExecutableInitialDirectory = BuildDirectory;
                    RaiseInputsValidChangedEvent();
                }
                else if (name == nameof(DebuggedExecutable) || name == nameof(IsDebuggedExecutableUnknown))
                    RaiseInputsValidChangedEvent();
            }

            private string _WorkingDirectory;
            private string _WorkingDirectoryDefault;

            public string WorkingDirectory
            {
                get => _WorkingDirectory;
                set
                {
                    _WorkingDirectory = value;
                    OnPropertyChanged(nameof(WorkingDirectory));
                }
            }

            public string WorkingDirectoryDefault
            {
                get => _WorkingDirectoryDefault;
                set
                {
                    _WorkingDirectoryDefault = value;
                    OnPropertyChanged(nameof(WorkingDirectoryDefault));
                }
            }

            private ZalmeZa.Commands.RemoteHostSettings _BuildHost;

            /// <summary>
            /// Evaluates the toolchain for the build host's transport, or for the default transport
            /// when there is no host. cleanMode picks CleanCommandLine over BuildCommandLine. With
            /// useBuildVars the directory is the $(BuildDir) macro, which suits stored project
            /// settings. Without it the literal BuildDirectory is used for an immediate run, and
            /// the last CreateCommand argument is the negation of useBuildVars.
            /// </summary>
            private CommandLineAction CookBuildCommand(bool cleanMode, bool useBuildVars)
            {
                if (_Toolchain == null)
                    return null;

                var act = _Toolchain.Evaluate(null, new EvaluationContext2(_BuildHost?.Transport ?? default(ZalmeZa.Commands.TransportType))).CreateCommand(cleanMode ? CleanCommandLine : BuildCommandLine, useBuildVars ? "$(BuildDir)" : BuildDirectory, !useBuildVars);

                // A null or empty Environment adds nothing. Otherwise each entry is parsed by
                // Record.FromString and appended to the action's environment, which is created
                // only when the action has none.
                if (!Environment.IsNullOrEmpty())
                {
                    if (act.Environment == null)
                        act.Environment = new ZalmeZa.Commands.ModifiedEnvirionment();

                    foreach (var e in Environment)
                        act.Environment.Records.Add(ZalmeZa.Commands.ModifiedEnvirionment.Record.FromString(e));
                }
                return act;
            }


            public void RunBuildCommand()
            {
                try
                {
                    // Cooks the command with the literal build directory so it can run now.
                    // Exceptions from these calls are shown in a dialog instead of propagating
                    // into the WPF event handler.
                    new BuildCommandRunner(CookBuildCommand(false, false)).ExecuteAsynchronously();
                }
                catch(Exception ex)
                {
                    Dialogs2.ShowException(ex);
                }
            }

            /// <summary>
            /// Keeps the toolchain and build host for CookBuildCommand. The deploy host, not the
            /// build host, is applied to the control's resources under a null key. The deploy
            /// directory becomes the working-directory default.
            /// </summary>
            public void SetCommonSettings(VisualGDB.Backend.NewToolchainEngine.ManagedToolchain toolchain, ZalmeZa.Commands.RemoteHostSettings buildHost, RemoteHostSettings deployHost, string deployDir)
            {
                _Toolchain = toolchain;
                HostSettingsPersister.ApplyToResources(_Control.Resources, deployHost, null);
                WorkingDirectoryDefault = deployDir;

                _BuildHost = buildHost;
            }

            private string _DebugArgs;
            public string DebugArgs
            {
                get => _DebugArgs;
                set { _DebugArgs = value; OnPropertyChanged(nameof(DebugArgs)); }
            }

            private bool _MoveVSProject;
            public bool MoveVSProject
            {
                get => _MoveVSProject;
                set { _MoveVSProject = value; OnPropertyChanged(nameof(MoveVSProject)); }
            }

            private string _CleanCommandLine;
            public string CleanCommandLine
            {
                get => _CleanCommandLine;
                set { _CleanCommandLine = value; OnPropertyChanged(nameof(CleanCommandLine)); }
            }

            private string[] _Environment;
            public string[] Environment
            {
                get => _Environment;
                set { _Environment = value; OnPropertyChanged(nameof(Environment)); }
            }

            private string _BuildCommandLine;
            public string BuildCommandLine
            {
                get => _BuildCommandLine;
                set { _BuildCommandLine = value; OnPropertyChanged(nameof(BuildCommandLine)); }
            }

            private string _BuildDirectory;
            public string BuildDirectory
            {
                get => _BuildDirectory;
                set { _BuildDirectory = value; OnPropertyChanged(nameof(BuildDirectory)); }
            }

            private string _BuildDirectoryDefault;
            public string BuildDirectoryDefault
            {
                get => _BuildDirectoryDefault;
                set { _BuildDirectoryDefault = value; OnPropertyChanged(nameof(BuildDirectoryDefault)); }
            }

            /// <summary>
            /// The build and clean commands are cooked with macros so the stored project stays
            /// independent of the local build path. Transfer and mount records are cleared and the
            /// local source directory is recorded. The debug fields are filled only when the
            /// program is known, and otherwise keep their defaults.
            /// </summary>
            public LinuxImportedProjectSettings ExportSettings(ref string vsProjectDir, ref LinuxSourceDispositionSettings sourceSettings)
            {
                var res = new LinuxImportedProjectSettings()
                {
                    SourceMode = SourceImportMode,
                    BuildCommand = CookBuildCommand(false, true),
                    CleanCommand = CookBuildCommand(true, true),
                };
                

                // This has to run before the comparison below, so the build directory is compared
                // against the project directory that will actually be used.
                if (MoveVSProject)
                    vsProjectDir = SourceDirectory;

                sourceSettings.SourceTransferRecord = null;
                sourceSettings.MountRecord = null;
                sourceSettings.AlternativeSourceDirectory_Local = SourceDirectory;
                // The comparison ignores case. With vsProjectDir C:\Proj and BuildDirectory
                // c:\proj, no alternative build directory is recorded.
                if (string.Compare(BuildDirectory, vsProjectDir, true) != 0)
                    sourceSettings.AlternativeBuildDirectoryEncodedWithVars = BuildDirectory;

                if (!IsDebuggedExecutableUnknown)
                {
                    res.MainExecutable_RelativeToBuild = DebuggedExecutable;
                    res.MainExecutableArgs = DebugArgs;
                    res.DebugWorkingDir_Encoded = WorkingDirectory;
                }

                return res;
            }

			/// <summary>
			/// Converts between the absolute path a browse dialog returns and the path the text box
			/// stores relative to BuildDirectory. From browse to text box, a rooted path is made
			/// relative to BuildDirectory and an empty or relative path is left alone. In the other
			/// direction, a relative path is joined onto BuildDirectory, while an empty or rooted
			/// path is returned unchanged.
			/// </summary>
			internal void MapDebugExePath(MapPathEventArgs e)
			{
				var path = e.Path;
				try
				{
					if (e.Direction == PathMapDirection.BrowseToTextBox)
					{
						if (!string.IsNullOrEmpty(path) && System.IO.Path.IsPathRooted(path))
							path = NativePath.GetRelativePath2(BuildDirectory, path, false);
					}
					else
					{
						if (string.IsNullOrEmpty(path) || System.IO.Path.IsPathRooted(path))
							return;
						path = System.IO.Path.Combine(BuildDirectory, path);
					}
					return;
				}
				catch
				{
					return;
				}
				finally
				{
					// Runs on every exit, including the early returns and the swallowed exception.
					// If a call throws, path keeps the value it had before that call.
					e.Path = path;
				}
			}


		}

		/// <summary>
		/// Forwards the file selector's path-mapping event to the controller, which rewrites e.Path
		/// in place.
		/// </summary>
		private void FileSelector_MapPath(object sender, MapPathEventArgs e)
		{
			Controller.MapDebugExePath(e);
		}
	}
}

/*
 * Drives a wizard page for projects whose sources and build live on a remote host. It holds build
 * and clean commands, which default to make and make clean, a build directory written with
 * $(SourceDir) and $(BuildDir) macros, and an optional debugged program with its arguments and
 * working directory. SetCommonSettings has to run first: it derives the remote and local source
 * directories, stores the toolchain and build host, and seeds every default. ReplaceKnownVars
 * expands the two macros against the current BuildDirectory and remote source directory. That
 * expansion is used for immediate builds, for derived defaults and for the path mapping of the
 * file and folder selectors. ExportSettings writes the macro-encoded values into the caller's
 * settings.
 */
using Dravidor.GUI.Portable.Dialogs;
using ZalmeZa.Commands;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Wizard.Linux;
using Dravidor.GUI.Portable.FilesAndLists;
using Dravidor.GUI.WPF.FilesAndLists;

namespace VisualGDB.WPF.Wizards.Linux
{
	/// <summary>
	/// Interaction logic for LinuxImportRemoteBuildPage.xaml
	/// </summary>
	partial class LinuxImportRemoteBuildPage : UserControl
	{
		public LinuxImportRemoteBuildPage()
		{
			InitializeComponent();
			// The controller doubles as the DataContext, so bindings and the button and selector
			// handlers share its state.
			DataContext = Controller = new ControllerImpl(this);
		}

		public ControllerImpl Controller { get; }

        private void OpenSSHShell(object sender, RoutedEventArgs e) => Controller.OpenShell();
        private void RunBuildCommand(object sender, RoutedEventArgs e) => Controller.RunBuildCOmmand();

        public class ControllerImpl : WizardPageController
        {
            LinuxImportRemoteBuildPage _Control;

            public ControllerImpl(LinuxImportRemoteBuildPage control) : base(control, "Building and debugging")
            {
                _Control = control;
            }

            VisualGDB.Backend.NewToolchainEngine.ManagedToolchain _Toolchain;
            private ZalmeZa.Commands.RemoteHostSettings _BuildHost;

            private bool _ShowSSHButton;

            public bool ShowSSHButton
            {
                get => _ShowSSHButton;
                set { _ShowSSHButton = value; OnPropertyChanged(nameof(ShowSSHButton)); }
            }

            /// <summary>
            /// The order of steps matters. RemoteSourceDir is set before BuildDirectory, so the
            /// expansion in OnPropertyChanged already sees it. Both resource slots, the null key
            /// and "DeployHostAccessor", first receive the build host. A valid deploy host then
            /// replaces only the second slot and overrides the working directory and browse folder.
            /// </summary>
            public void SetCommonSettings(VisualGDB.Backend.NewToolchainEngine.ManagedToolchain toolchain, ZalmeZa.Commands.RemoteHostSettings buildHost, VisualGDB.Wizard.Linux.LinuxSourceDispositionSettings sourceSettings, string vsProjectDirectory, ZalmeZa.Commands.RemoteHostSettings deployHost, string deployDir)
            {
                _Toolchain = toolchain;
                RemoteSourceDir = sourceSettings.GetRemoteSourceDirectory(vsProjectDirectory);
                LocalSourceDir = sourceSettings.GetLocalSourceDirectory(vsProjectDirectory);
                HostSettingsPersister.ApplyToResources(_Control.Resources, buildHost, null);
                HostSettingsPersister.ApplyToResources(_Control.Resources, buildHost, "DeployHostAccessor");
                WorkingDir = "$(BuildDir)";
                _BuildHost = buildHost;
                // The setter triggers OnPropertyChanged, which expands $(SourceDir) to the remote
                // source directory and copies it into WorkingDirDefault and
                // DebuggedExecutableInitialDirectory.
                BuildDirectory = "$(SourceDir)";
                // BuildDirectoryDefault holds the expanded remote path, while BuildDirectory keeps
                // the macro form.
                BuildDirectoryDefault = _RemoteSourceDir;

                // This is an exact, case-sensitive comparison. When the local sources already sit
                // in the project directory, moving the project would change nothing, so the option
                // is cleared and hidden.
                if (_LocalSourceDir == vsProjectDirectory)
                    MoveVsproj = MoveVsprojVisible = false;
                else
                    MoveVsprojVisible = true;

                // False when buildHost is null or uses a transport other than SSH.
                ShowSSHButton = buildHost != null && buildHost.Transport == ZalmeZa.Commands.TransportType.SSH;
                // Recomputes the expanded defaults from the current build directory before the
                // deploy-host branch below may override them.
                OnPropertyChanged(nameof(BuildDirectory));

                if (RemoteHostSettings.IsValid(deployHost))
                {
                    HostSettingsPersister.ApplyToResources(_Control.Resources, deployHost, "DeployHostAccessor");
                    DebuggedExecutableInitialDirectory = deployDir;
                    WorkingDir = "$(DeployDir)";
                    WorkingDirDefault = deployDir;
                }
            }

            /// <summary>
            /// A null input returns null. $(BuildDir) is replaced before $(SourceDir) because a
            /// build directory can itself contain $(SourceDir). With BuildDirectory
            /// "$(SourceDir)/build" and remote source /home/u/proj, "$(BuildDir)/app" first becomes
            /// "$(SourceDir)/build/app" and then "/home/u/proj/build/app". Swapping the two Replace
            /// calls would leave "$(SourceDir)" in the result.
            /// </summary>
            private string ReplaceKnownVars(string str)
            {
                if (str == null)
                    return str;
                return str.Replace("$(BuildDir)", BuildDirectory).Replace("$(SourceDir)", _RemoteSourceDir);
            }

            /// <summary>
            /// Unlike the cross page, this passes true as the last CreateCommand argument, attaches
            /// no environment, and binds the command to the build host so it runs there. Without
            /// useBuildVars, the build directory is passed with its macros expanded.
            /// </summary>
            private ZalmeZa.Commands.CommandLineAction CookBuildCommand(bool cleanMode, bool useBuildVars)
            {
                if (_Toolchain == null)
                    return null;
                var rv = _Toolchain.Evaluate(null, new EvaluationContext2(_BuildHost?.Transport ?? default(ZalmeZa.Commands.TransportType))).CreateCommand(cleanMode ? CleanCmd : BuildCmd, useBuildVars ? "$(BuildDir)" : ReplaceKnownVars(BuildDirectory), true);
                rv.RemoteHost = _BuildHost;
                return rv;
            }

            /// <summary>
            /// Exceptions from cooking or starting the build are shown in a dialog instead of
            /// escaping the click handler.
            /// </summary>
            public void RunBuildCOmmand()
            {
                try
                {
                    new BuildCommandRunner(CookBuildCommand(false, false)).ExecuteAsynchronously();
                }
                catch (Exception ex)
                {
                    Dialogs2.ShowException(ex);
                }
            }

            private string _RemoteSourceDir;

            public string RemoteSourceDir
            {
                get => _RemoteSourceDir;
                set { _RemoteSourceDir = value; OnPropertyChanged(nameof(RemoteSourceDir)); }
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
            /// Computed inverse with no setter. The DebuggedExecutableUnknown setter raises
            /// notifications for both names.
            /// </summary>
            public bool DebuggedExecutableKnown { get => !DebuggedExecutableUnknown; }

            private bool _DebuggedExecutableUnknown;
            public bool DebuggedExecutableUnknown
            {
                get => _DebuggedExecutableUnknown;
                set
                {
                    _DebuggedExecutableUnknown = value;
                    OnPropertyChanged(nameof(DebuggedExecutableUnknown));
                    OnPropertyChanged(nameof(DebuggedExecutableKnown));
                }
            }

            private string _WorkingDir;

            public string WorkingDir
            {
                get => _WorkingDir;
                set { _WorkingDir = value; OnPropertyChanged(nameof(WorkingDir)); }
            }
            private string _WorkingDirDefault;
            public string WorkingDirDefault
            {
                get => _WorkingDirDefault;
                set { _WorkingDirDefault = value; OnPropertyChanged(nameof(WorkingDirDefault)); }
            }

            private string _DebugArgs;

            public string DebugArgs
            {
                get => _DebugArgs;
                set { _DebugArgs = value; OnPropertyChanged(nameof(DebugArgs)); }
            }


            private string _CleanCmd = "make clean";
            public string CleanCmd
            {
                get => _CleanCmd;
                set { _CleanCmd = value; OnPropertyChanged(nameof(CleanCmd)); }
            }


            private string _BuildCmd = "make";
            public string BuildCmd
            {
                get => _BuildCmd;
                set { _BuildCmd = value; OnPropertyChanged(nameof(BuildCmd)); }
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
            /// Every setter calls this after storing its value. A change to BuildDirectory
            /// refreshes the expanded working-directory default and browse folder. Validity is
            /// re-raised only for the debugged-program fields, because
            /// CheckInputsAndReturnErrorIfAny looks at nothing else.
            /// </summary>
            protected override void OnPropertyChanged(string name)
            {
                base.OnPropertyChanged(name);
                if (name == nameof(BuildDirectory))
                {
                    string expanded = ReplaceKnownVars(BuildDirectory);
                    WorkingDirDefault = expanded;
                    DebuggedExecutableInitialDirectory = expanded;
                }
                else if (name == nameof(DebuggedExecutableUnknown) || name == nameof(DebuggedExecutable))
                    RaiseInputsValidChangedEvent();
            }

            /// <summary>
            /// Only the debugged program is checked. A program is required unless the user chose to
            /// specify it later.
            /// </summary>
            public override string CheckInputsAndReturnErrorIfAny()
            {
                if (!DebuggedExecutableUnknown)
                {
                    if (string.IsNullOrEmpty(DebuggedExecutable))
                        return "Please select a program to debug or enable the 'ask me later' option.";
                }

                return null;
            }

            private string _LocalSourceDir;
            public string LocalSourceDir
            {
                get => _LocalSourceDir;
                set { _LocalSourceDir = value; OnPropertyChanged(nameof(LocalSourceDir)); }
            }

            private bool _MoveVsprojVisible;
            public bool MoveVsprojVisible
            {
                get => _MoveVsprojVisible;
                set { _MoveVsprojVisible = value; OnPropertyChanged(nameof(MoveVsprojVisible)); }
            }

            private bool _MoveVsproj;
            public bool MoveVsproj
            {
                get => _MoveVsproj;
                set { _MoveVsproj = value; OnPropertyChanged(nameof(MoveVsproj)); }
            }

			/// <summary>
			/// Tells MapPath which of its two rule sets to apply.
			/// </summary>
			public enum MappedPath
			{
				BuildDir,
				ExeFile
			}
			/// <summary>
			/// An executable is stored relative to the expanded build directory. For a build
			/// directory, every occurrence of the remote source directory is replaced by the macro,
			/// e.g. /home/u/proj/build becomes $(SourceDir)/build. Loading expands the macros in a
			/// build directory and joins relative executable paths onto the expanded build
			/// directory. On an exception, finally writes back the path as
			/// it stood.
			/// </summary>
			internal void MapPath(MapPathEventArgs e, MappedPath pathType)
			{
				var path = e.Path;
				try
				{
					if (e.Direction == PathMapDirection.BrowseToTextBox)
					{
						if (!string.IsNullOrEmpty(path) && Path.IsPathRooted(path))
						{
							if (pathType == MappedPath.ExeFile)
								path = NativePath.GetRelativePath2(ReplaceKnownVars(BuildDirectory), path, false);
							else
								path = path.Replace(_RemoteSourceDir, "$(SourceDir)");
						}
					}
					else
					{
						// A build directory has its macros expanded in every case, even when it is
						// empty or relative, unlike an executable path.
						if (pathType == MappedPath.BuildDir)
							path = ReplaceKnownVars(path);
						else if (string.IsNullOrEmpty(path) || Path.IsPathRooted(path))
							return;
						else
							path = Path.Combine(ReplaceKnownVars(BuildDirectory), path);
					}
					return;
				}
				catch
				{
					return;
				}
				finally
				{
					e.Path = path;
				}
			}

			/// <summary>
			/// ShowSSHButton is true only for a non-null build host with SSH transport. Settings
			/// are looked up by that host's name and user. If none are found, an error is shown and
			/// nothing is opened.
			/// </summary>
			public void OpenShell()
            {
                var settings = AppHost.ActionRunner.Connections.SshSettingsStore.FindSSHSettingsForHost(_BuildHost.HostName, _BuildHost.UserName);
                if (settings == null)
                {
                    Dialogs2.ShowError("Cannot find SSH settings for " + _BuildHost.HostName);
                    return;
                }
                TempFileCleaner.OpenFile(settings.FileName);
            }


            /// <summary>
            /// The build directory is compared exactly against the expanded remote source
            /// directory. Its default value "$(SourceDir)" never equals a literal path such as
            /// /home/u/proj, so that default is recorded as an alternative build directory. Unlike
            /// the cross page, the transfer and mount records are left as they are, and the import
            /// mode comes from the caller.
            /// </summary>
            public LinuxImportedProjectSettings ExportSettings(ref LinuxSourceDispositionSettings sourceSettings, SourceImportMode importMode, ref string vsProjectDir)
            {
                var res = new LinuxImportedProjectSettings()
                {
                    SourceMode = importMode,
                    BuildCommand = CookBuildCommand(false, true),
                    CleanCommand = CookBuildCommand(true, true),
                };

                if (BuildDirectory != _RemoteSourceDir)
                    sourceSettings.AlternativeBuildDirectoryEncodedWithVars = BuildDirectory;
                
                if (!DebuggedExecutableUnknown)
                {
                    res.MainExecutable_RelativeToBuild = DebuggedExecutable;
                    res.MainExecutableArgs = DebugArgs;
                    res.DebugWorkingDir_Encoded = WorkingDir;
                }
                
                // Unlike the cross page, the build-directory comparison above does not use
                // vsProjectDir, so setting it here last does not affect that comparison.
                if (MoveVsproj)
                    vsProjectDir = _LocalSourceDir;
                
                return res;
            }

		}

		private void FileSelector_MapPath(object sender, MapPathEventArgs e)
		{
			// Executable paths are stored relative to the expanded build directory.
			Controller.MapPath(e, ControllerImpl.MappedPath.ExeFile);
		}

		private void FolderSelectorWithDefault_MapPath(object sender, MapPathEventArgs e)
		{
			// Build-directory paths are stored with the remote source directory replaced by
			// $(SourceDir).
			Controller.MapPath(e, ControllerImpl.MappedPath.BuildDir);
		}
	}
}

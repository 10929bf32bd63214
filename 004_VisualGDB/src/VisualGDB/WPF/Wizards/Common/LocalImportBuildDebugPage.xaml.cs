/*
 * Holds the build command, clean command, build directory and debugged program for a project that
 * is built locally, in a wizard page controller. ApplyState replaces the placeholder make commands
 * with commands generated by the toolchain, and sets the build directory. RunBuildCommand expands
 * toolchain variables and BuildDir into the build command and starts it without waiting.
 * OnPropertyChanged keeps the working directory following the executable's folder until the user
 * edits it. MapPath converts between paths relative to BuildDirectory and absolute browse paths.
 */
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.FilesAndLists;
using Dravidor.GUI.WPF.FilesAndLists;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using VisualGDB.Backend.NewToolchainEngine;
using ZalmeZa.Commands;
using BSPEngine;

namespace VisualGDB.WPF.Wizards.Common
{
	internal partial class LocalImportBuildDebugPage : UserControl
	{
		public LocalImportBuildDebugPage(bool showDebugArgsAndWorkingDir)
		{
			InitializeComponent();
			DataContext = Controller = new ControllerImpl(this, showDebugArgsAndWorkingDir);
		}

		public ControllerImpl Controller { get; }

		private void RunBuildCommand(object sender, RoutedEventArgs e)
		{
			Controller.RunBuildCommand();
		}

		private void FileSelector_MapPath(object sender, MapPathEventArgs e)
		{
			Controller.MapPath(e);
		}

		public class ControllerImpl : WizardPageController
		{
			ManagedToolchain _Toolchain;

			public ControllerImpl(UIElement control, bool showDebugArgsAndWorkingDir) : base(control, "Import Build/Debug")
			{
				// Plain make commands serve as placeholders until ApplyState supplies
				// toolchain-specific ones.
				BuildCommand = new CommandLineAction() { Command = "make" };
				CleanCommand = new CommandLineAction() { Command = "make", Arguments = "clean" };
				DebugArgsVisible = showDebugArgsAndWorkingDir;
			}

			/// <summary>
			/// Folder of the last chosen executable. It tells whether WorkingDir still holds an
			/// automatic value or a user edit.
			/// </summary>
			string prevDebugExePath;

			/// <summary>
			/// Returns null when the user chose to specify the program later, even if a path was
			/// entered.
			/// </summary>
			public string ExecutableToDebug
			{
				get
				{
					if (DebuggedExecutableUnknown)
						return null;
					else
						return DebuggedExecutable;
				}
			}

			public string DebuggedAppArgs { get { return DebugArgs; } }
			public string DebugWorkingDir { get { return WorkingDir; } }

			/// <summary>
			/// Must run before RunBuildCommand. Otherwise _Toolchain is null, and the failure is
			/// reported through the exception dialog.
			/// </summary>
			public void ApplyState(ManagedToolchain toolchain, string sourceDir)
			{
				BuildDirectoryDefault = BuildDirectory = sourceDir;
				_Toolchain = toolchain;
				BuildCommand = _Toolchain.ComputedToolchain.GenerateMakeCommand("");
				CleanCommand = _Toolchain.ComputedToolchain.GenerateMakeCommand("clean");
			}

			public override string CheckInputsAndReturnErrorIfAny()
			{
				if (!DebuggedExecutableUnknown && string.IsNullOrEmpty(DebuggedExecutable))
					return "Please select a program to debug or enable the 'ask me later' option.";
				return null;
			}

			/// <summary>
			/// Writes the toolchain properties and BuildDir into a variable sink, expands the build
			/// command with them, and starts it asynchronously. Errors are shown to the user rather
			/// than thrown.
			/// </summary>
			public void RunBuildCommand()
			{
				try
				{
					var prm = new BuildLogSink();
					_Toolchain.Evaluate(prm, new EvaluationContext2(TransportType.None)).WriteToolchainProperties(prm, _Toolchain.Key);
					prm.SetVariableValue("BuildDir", BuildDirectory);
					var executor = new BuildCommandRunner(BuildCommand.ExpandVariables(prm, true));
					executor.ExecuteAsynchronously();
				}
				catch (Exception ex)
				{
					Dialogs2.ShowException(ex);
				}
			}

			string _WorkingDir;
			bool _DebuggedExecutableEnabled;
			string _DebuggedExecutable;
			bool _DebuggedExecutableUnknown;
			bool _DebugArgsVisible;
			string _DebugArgs;
			string _BuildDirectoryDefault;
			string _BuildDirectory;
			CommandLineAction _CleanCommand;
			CommandLineAction _BuildCommand;

			protected override void OnPropertyChanged(string name)
			{
				base.OnPropertyChanged(name);
				switch (name)
				{
					case nameof(BuildDirectory):
					case nameof(DebuggedExecutableUnknown):
						RaiseInputsValidChangedEvent();
						break;
					case nameof(DebuggedExecutable):
						OnDebuggedExeChanged();
						break;
				}
			}

			/// <summary>
			/// WorkingDir follows the executable only while it is empty or still equal to the
			/// previous executable's folder. Both start as null, so the first selection also fills
			/// it. For example, picking C:\b\app.exe sets WorkingDir to C:\b; after the user
			/// changes it to C:\x, picking another executable leaves C:\x in place.
			/// </summary>
			private void OnDebuggedExeChanged()
			{
				if (WorkingDir == "" || prevDebugExePath == WorkingDir)
				{
					if (!string.IsNullOrEmpty(DebuggedExecutable))
						WorkingDir = System.IO.Path.GetDirectoryName(DebuggedExecutable);
					else
						WorkingDir = "";
				}

				if (!string.IsNullOrEmpty(DebuggedExecutable))
					prevDebugExePath = System.IO.Path.GetDirectoryName(DebuggedExecutable);
				else
					prevDebugExePath = "";

				RaiseInputsValidChangedEvent();
			}

			public string WorkingDir
			{
				get => _WorkingDir;
				set
				{
					_WorkingDir = value;
					OnPropertyChanged(nameof(WorkingDir));
				}
			}

			public bool DebuggedExecutableEnabled
			{
				get => _DebuggedExecutableEnabled;
				set
				{
					_DebuggedExecutableEnabled = value;
					OnPropertyChanged(nameof(DebuggedExecutableEnabled));
				}
			}

			public string DebuggedExecutable
			{
				get => _DebuggedExecutable;
				set
				{
					_DebuggedExecutable = value;
					OnPropertyChanged(nameof(DebuggedExecutable));
				}
			}

			/// <summary>
			/// Inverse flag for bindings; the DebuggedExecutableUnknown setter raises change events
			/// for both.
			/// </summary>
			public bool DebuggedExecutableKnown => !_DebuggedExecutableUnknown;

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

			public bool DebugArgsVisible
			{
				get => _DebugArgsVisible;
				set
				{
					_DebugArgsVisible = value;
					OnPropertyChanged(nameof(DebugArgsVisible));
				}
			}

			public string DebugArgs
			{
				get => _DebugArgs;
				set
				{
					_DebugArgs = value;
					OnPropertyChanged(nameof(DebugArgs));
				}
			}

			public string BuildDirectoryDefault
			{
				get => _BuildDirectoryDefault;
				set
				{
					_BuildDirectoryDefault = value;
					OnPropertyChanged(nameof(BuildDirectoryDefault));
				}
			}

			public string BuildDirectory
			{
				get => _BuildDirectory;
				set
				{
					_BuildDirectory = value;
					OnPropertyChanged(nameof(BuildDirectory));
				}
			}

			public CommandLineAction CleanCommand
			{
				get => _CleanCommand;
				set
				{
					_CleanCommand = value;
					OnPropertyChanged(nameof(CleanCommand));
				}
			}

			public CommandLineAction BuildCommand
			{
				get => _BuildCommand;
				set
				{
					_BuildCommand = value;
					OnPropertyChanged(nameof(BuildCommand));
				}
			}

			/// <summary>
			/// Absolute browse paths become paths relative to BuildDirectory, and relative text
			/// paths are combined with it. Paths already in the target form are left unchanged, and
			/// errors leave the path as it was. For example, with BuildDirectory C:\b, C:\b\out\app
			/// maps to out\app.
			/// </summary>
			internal void MapPath(MapPathEventArgs e)
			{
				try
				{
					if (e.Direction == PathMapDirection.BrowseToTextBox)
					{
						if (!Path.IsPathRooted(e.Path))
							return;
						e.Path = NativePath.GetRelativePath2(BuildDirectory, e.Path, false);
					}
					else
					{
						if (Path.IsPathRooted(e.Path))
							return;
						e.Path = Path.Combine(BuildDirectory, e.Path);
					}
				}
				catch { }
			}
		}
	}
}

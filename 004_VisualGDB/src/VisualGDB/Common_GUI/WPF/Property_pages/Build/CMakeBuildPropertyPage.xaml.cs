using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.CMake;
using ZalmeZa.Commands;

namespace VisualGDB.Common_GUI.WPF.Property_pages.Build
{
	/// <summary>
	/// The CMake build settings of a configuration (CMakeBuildSubsystemSettings): the build type,
	/// where CMakeLists.txt and the build directory are, the CMake command and generator, the main
	/// target, the toolchain file and the extra variables passed to CMake.
	/// </summary>
	partial class CMakeBuildPropertyPage
	{
		public ModelImpl Model { get; }

		public CMakeBuildPropertyPage(ModelImpl model)
		{
			Model = model;
			InitializeComponent();
			LegacySettings.Model = model.LegacySettings;
		}

		public class ModelImpl : ObservableBase, IComponentHost2
		{
			/// <summary>
			/// The command that runs CMake when the page names none: the toolchain's CMake.
			/// </summary>
			const string DefaultCMakeExecutable = "$(ToolchainCMake)";

			readonly CMakeBuildPropertyPage _Page;
			CMakeBuildSubsystemSettings.CMakeBuildType _ConfigurationType;
			string _RelativeSourceDirectory, _BinaryDirectory, _CMakeExecutable, _CMakeArguments, _Generator, _MainTarget, _ExistingToolchainFile, _ExtraVariables;
			bool _DisableToolchainFile, _ExportCompileCommands, _UseCCache, _LoadCMakePresets;

			public ModelImpl()
			{
				_Page = new CMakeBuildPropertyPage(this);
				LegacySettings.SettingsChanged += (s, e) => SettingsChanged?.Invoke(_Page, EventArgs.Empty);
			}

			/// <summary>
			/// The flags, macros and linker inputs that the CMake build subsystem keeps in the
			/// CMakeLists files; shown when the configuration's CMake build subsystem uses the legacy
			/// settings (no project-mode settings).
			/// </summary>
			public LegacyCMakeBuildSettingsModel LegacySettings { get; } = new LegacyCMakeBuildSettingsModel();
			CMakeOverrides _PendingChanges;
			bool _LegacySettingsLoaded;
			public bool LegacySettingsLoaded
			{
				get { return _LegacySettingsLoaded; }
				set { _LegacySettingsLoaded = value; OnPropertyChanged(nameof(LegacySettingsLoaded)); }
			}

			public PropertyPageAutoSizeMode AutoSizeMode => PropertyPageAutoSizeMode.DockOnTopAndPlaceInsideScrollViewer;
			public UIElement WPFControl => _Page;
			public event SettingsChangedHandler SettingsChanged;

			public CMakeBuildSubsystemSettings.CMakeBuildType[] AllConfigurationTypes => (CMakeBuildSubsystemSettings.CMakeBuildType[])Enum.GetValues(typeof(CMakeBuildSubsystemSettings.CMakeBuildType));

			public CMakeBuildSubsystemSettings.CMakeBuildType ConfigurationType
			{
				get { return _ConfigurationType; }
				set { if (_ConfigurationType == value) return; _ConfigurationType = value; Changed(nameof(ConfigurationType)); }
			}

			public string RelativeSourceDirectory
			{
				get { return _RelativeSourceDirectory; }
				set { if (_RelativeSourceDirectory == value) return; _RelativeSourceDirectory = value; Changed(nameof(RelativeSourceDirectory)); }
			}

			public string BinaryDirectory
			{
				get { return _BinaryDirectory; }
				set { if (_BinaryDirectory == value) return; _BinaryDirectory = value; Changed(nameof(BinaryDirectory)); }
			}

			public string CMakeExecutable
			{
				get { return _CMakeExecutable; }
				set { if (_CMakeExecutable == value) return; _CMakeExecutable = value; Changed(nameof(CMakeExecutable)); }
			}

			public string CMakeArguments
			{
				get { return _CMakeArguments; }
				set { if (_CMakeArguments == value) return; _CMakeArguments = value; Changed(nameof(CMakeArguments)); }
			}

			public string Generator
			{
				get { return _Generator; }
				set { if (_Generator == value) return; _Generator = value; Changed(nameof(Generator)); }
			}

			public string MainTarget
			{
				get { return _MainTarget; }
				set { if (_MainTarget == value) return; _MainTarget = value; Changed(nameof(MainTarget)); }
			}

			public string ExistingToolchainFile
			{
				get { return _ExistingToolchainFile; }
				set { if (_ExistingToolchainFile == value) return; _ExistingToolchainFile = value; Changed(nameof(ExistingToolchainFile)); }
			}

			public bool DisableToolchainFile
			{
				get { return _DisableToolchainFile; }
				set { if (_DisableToolchainFile == value) return; _DisableToolchainFile = value; Changed(nameof(DisableToolchainFile)); }
			}

			public bool ExportCompileCommands
			{
				get { return _ExportCompileCommands; }
				set { if (_ExportCompileCommands == value) return; _ExportCompileCommands = value; Changed(nameof(ExportCompileCommands)); }
			}

			public bool UseCCache
			{
				get { return _UseCCache; }
				set { if (_UseCCache == value) return; _UseCCache = value; Changed(nameof(UseCCache)); }
			}

			public bool LoadCMakePresets
			{
				get { return _LoadCMakePresets; }
				set { if (_LoadCMakePresets == value) return; _LoadCMakePresets = value; Changed(nameof(LoadCMakePresets)); }
			}

			/// <summary>
			/// ExtraConfigurationVariables, one NAME=value a line.
			/// </summary>
			public string ExtraVariables
			{
				get { return _ExtraVariables; }
				set { if (_ExtraVariables == value) return; _ExtraVariables = value; Changed(nameof(ExtraVariables)); }
			}

			/// <summary>
			/// Empty texts leave the settings' value null (an empty CMake executable: the toolchain's);
			/// the CMake command keeps the rest of what it had (its host, environment, directory).
			/// </summary>
			public void ExportSettings(object settingsObject, BuildEventArgs ectx)
			{
				var settings = settingsObject.CastToReferenceType<CMakeBuildSubsystemSettings>();
				settings.ConfigurationType = _ConfigurationType;
				settings.RelativeSourceDirectory = NullIfEmpty(_RelativeSourceDirectory);
				settings.BinaryDirectory = NullIfEmpty(_BinaryDirectory);
				var command = settings.CMakeCommand ?? new CommandLineAction { RemoteHost = RemoteHostSettings.BuildMachineShortcut };
				command.Command = NullIfEmpty(_CMakeExecutable) ?? DefaultCMakeExecutable;
				command.Arguments = NullIfEmpty(_CMakeArguments);
				settings.CMakeCommand = command;
				settings.CMakeMakefileType = NullIfEmpty(_Generator);
				settings.MainCMakeTarget = NullIfEmpty(_MainTarget);
				settings.ExistingToolchainFile = NullIfEmpty(_ExistingToolchainFile);
				settings.DisableToolchainFile = _DisableToolchainFile;
				settings.ExportCompileCommands = _ExportCompileCommands;
				settings.UseCCache = _UseCCache;
				settings.LoadCMakePresets = _LoadCMakePresets;
				string[] variables = (_ExtraVariables ?? "").Split('\n').Select(v => v.Trim()).Where(v => v != "").ToArray();
				settings.ExtraConfigurationVariables = variables.Length == 0 ? null : variables;
				if (LegacySettingsLoaded)
					LegacySettings.ExportSettings(settings, ectx);
			}

			public void ImportSettings(object settingsObject, object pendingChanges)
			{
				var settings = settingsObject.CastToReferenceType<CMakeBuildSubsystemSettings>();
				_ConfigurationType = settings.ConfigurationType;
				_RelativeSourceDirectory = settings.RelativeSourceDirectory;
				_BinaryDirectory = settings.BinaryDirectory;
				_CMakeExecutable = settings.CMakeCommand?.Command == DefaultCMakeExecutable ? null : settings.CMakeCommand?.Command;
				_CMakeArguments = settings.CMakeCommand?.Arguments;
				_Generator = settings.CMakeMakefileType;
				_MainTarget = settings.MainCMakeTarget;
				_ExistingToolchainFile = settings.ExistingToolchainFile;
				_DisableToolchainFile = settings.DisableToolchainFile;
				_ExportCompileCommands = settings.ExportCompileCommands;
				_UseCCache = settings.UseCCache;
				_LoadCMakePresets = settings.LoadCMakePresets;
				_ExtraVariables = string.Join("\n", settings.ExtraConfigurationVariables ?? new string[0]);
				_PendingChanges = pendingChanges as CMakeOverrides;
				LegacySettings.ImportSettings(settings);
				foreach (var name in new[] { nameof(ConfigurationType), nameof(RelativeSourceDirectory), nameof(BinaryDirectory), nameof(CMakeExecutable), nameof(CMakeArguments), nameof(Generator), nameof(MainTarget), nameof(ExistingToolchainFile), nameof(DisableToolchainFile), nameof(ExportCompileCommands), nameof(UseCCache), nameof(LoadCMakePresets), nameof(ExtraVariables) })
					OnPropertyChanged(name);
			}

			public bool TryUpdateProjectContext(ProjectConfiguration newProjectContext, RouteEntry ctx2)
			{
				var tool = newProjectContext?.DebugSubsystem as CMakeBuildSubsystem;
				if (tool != null && tool.UsesLegacySettings)
					LegacySettings.TryUpdateProjectContext(tool, _PendingChanges);
				LegacySettingsLoaded = tool != null && tool.UsesLegacySettings;
				return true;
			}

			static string NullIfEmpty(string text) => string.IsNullOrEmpty(text) ? null : text;

			void Changed(string propertyName)
			{
				OnPropertyChanged(propertyName);
				SettingsChanged?.Invoke(_Page, EventArgs.Empty);
			}
		}

		internal class Stub : SettingsCaster.PropertyPageFactoryBase, IPropertyPageDescriptor
		{
			public int SortOrder => 2097153;
			public ProjectPropertyPageIcon Icon => ProjectPropertyPageIcon.CMake;
			public string Title => "CMake Settings";

			public IComponentHost2 CreatePropertyPage(ProjectConfiguration newProjectContext, RouteEntry ctx2)
			{
				return new ModelImpl();
			}
		}
	}
}

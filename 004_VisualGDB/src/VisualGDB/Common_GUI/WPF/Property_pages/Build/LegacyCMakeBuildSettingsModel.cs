/*
 * Holds the editable state of a legacy CMake build page and moves it between the CMake build
 * subsystem and its pending overrides. TryUpdateProjectContext fills the properties from the
 * resolved project settings and then clears the change flags. Each property setter raises
 * PropertyChanged and SettingsChanged and marks one of three groups as changed: target,
 * configuration or common. ExportSettings writes only the marked groups into the pending
 * CMakeOverrides object, rebuilding flag strings from the split lists. Paths under
 * ${CMAKE_SOURCE_DIR}/ are shown without that prefix and get it back on export.
 */
using BSPEngine;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.FilesAndLists;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Backend.Subsystems.Debugging;
namespace VisualGDB.Common_GUI.WPF.Property_pages.Build
{
	public class LegacyCMakeBuildSettingsModel : ObservableBase
	{
		/// <summary>
		/// Placeholder list entry used when the saved main target is not among the project's
		/// targets. It stands for a null target name both when loading target info and when
		/// exporting.
		/// </summary>
		private const string AutoTargetWrapperText = "(Select target automatically)";

		private PropertyList _GCCPropertyList;

		/// <summary>
		/// Dirty flags per settings group. The setters set them, and they are cleared after loading
		/// so that values read from the project do not count as edits.
		/// </summary>
		private bool _TargetFlagsChanged, _CfgFlagsChanged, _CommonFlagsChanged, _ToolchainChanged;

		private string[] _AllTargets;
		public string[] AllTargets { get { return _AllTargets; } set { _AllTargets = value; OnSettingsPropertyChanged("AllTargets"); } }

		private string _SelectedTarget;
		public string SelectedTarget
		{
			get { return _SelectedTarget; }
			// Picking a target reloads its linker settings from the subsystem. With no subsystem
			// stored yet, the default, empty target settings are loaded instead. The placeholder
			// entry is passed to GetTargetInfo as null.
			set
			{
				_SelectedTarget = value;
				string name = value;
				if (name == AutoTargetWrapperText)
					name = null;

				var data = _Tool?.GetTargetInfo(name) ?? default(CMakeScriptReader.TargetSettings);
				LoadTargetSettings(data);
				OnSettingsPropertyChanged(nameof(SelectedTarget));
				_TargetFlagsChanged = true;
			}
		}

		private bool _DebugCustomProgram;
		public bool DebugCustomProgram
		{
			get { return _DebugCustomProgram; }
			set
			{
				_DebugCustomProgram = value;
				OnSettingsPropertyChanged("DebugCustomProgram");
				_TargetFlagsChanged = true;
			}
		}

		private string _DebuggedProgram;
		public string DebuggedProgram
		{
			get { return _DebuggedProgram; }
			set
			{
				_DebuggedProgram = value;
				OnSettingsPropertyChanged("DebuggedProgram");
				_TargetFlagsChanged = true;
			}
		}

		private string[] _LibraryDirectories;
		public string[] LibraryDirectories
		{
			get { return _LibraryDirectories; }
			set
			{
				_LibraryDirectories = value;
				OnSettingsPropertyChanged("LibraryDirectories");
				_TargetFlagsChanged = true;
			}
		}

		private string[] _LibraryNames;
		public string[] LibraryNames
		{
			get { return _LibraryNames; }
			set
			{
				_LibraryNames = value;
				OnSettingsPropertyChanged("LibraryNames");
				_TargetFlagsChanged = true;
			}
		}

		private string[] _AdditionalLinkerInputs;
		public string[] AdditionalLinkerInputs
		{
			get { return _AdditionalLinkerInputs; }
			set
			{
				_AdditionalLinkerInputs = value;
				OnSettingsPropertyChanged("AdditionalLinkerInputs");
				_TargetFlagsChanged = true;
			}
		}

		private CMakeBuildSubsystemSettings.CMakeBuildType _ConfigurationType;
		public CMakeBuildSubsystemSettings.CMakeBuildType ConfigurationType
		{
			get { return _ConfigurationType; }
			// Changing the build type replaces the macros, CFLAGS and CXXFLAGS with those the
			// subsystem holds for that type, through LoadConfigSettings.
			set
			{
				_ConfigurationType = value;
				OnSettingsPropertyChanged("ConfigurationType");
				_CfgFlagsChanged = true;
				var cfg = _Tool.GetBuildTypeSettings(value);
				LoadConfigSettings(cfg);
			}
		}

		private string[] _PreprocessorMacros;
		public string[] PreprocessorMacros
		{
			get { return _PreprocessorMacros; }
			set
			{
				_PreprocessorMacros = value;
				OnSettingsPropertyChanged("PreprocessorMacros");
				_CfgFlagsChanged = true;
			}
		}

		private string _CFLAGS;
		public string CFLAGS
		{
			get { return _CFLAGS; }
			set
			{
				// Equal values return early, so reloading identical flags raises no notification
				// and leaves the configuration group unmarked.
				if (_CFLAGS == value)
					return;
				_CFLAGS = value;
				OnSettingsPropertyChanged("CFLAGS");
				_CfgFlagsChanged = true;
			}
		}

		private string _CXXFLAGS;
		public string CXXFLAGS
		{
			get { return _CXXFLAGS; }
			set
			{
				if (_CXXFLAGS == value)
					return;
				_CXXFLAGS = value;
				OnSettingsPropertyChanged("CXXFLAGS");
				_CfgFlagsChanged = true;
			}
		}

		private string[] _CommonPreprocessorMacros;
		public string[] CommonPreprocessorMacros
		{
			get { return _CommonPreprocessorMacros; }
			set
			{
				_CommonPreprocessorMacros = value;
				OnSettingsPropertyChanged("CommonPreprocessorMacros");
				_CommonFlagsChanged = true;
			}
		}

		private string[] _CommonIncludeDirectories;
		public string[] CommonIncludeDirectories
		{
			get { return _CommonIncludeDirectories; }
			set
			{
				_CommonIncludeDirectories = value;
				OnSettingsPropertyChanged("CommonIncludeDirectories");
				_CommonFlagsChanged = true;
			}
		}

		private string[] _CommonLibraryDirectories;
		public string[] CommonLibraryDirectories
		{
			get { return _CommonLibraryDirectories; }
			set
			{
				_CommonLibraryDirectories = value;
				OnSettingsPropertyChanged("CommonLibraryDirectories");
				_CommonFlagsChanged = true;
			}
		}

		private string _CommonCFLAGS;
		public string CommonCFLAGS
		{
			get { return _CommonCFLAGS; }
			set
			{
				_CommonCFLAGS = value;
				OnSettingsPropertyChanged("CommonCFLAGS");
				_CommonFlagsChanged = true;
			}
		}

		private string _CommonCXXFLAGS;
		public string CommonCXXFLAGS
		{
			get { return _CommonCXXFLAGS; }
			set
			{
				_CommonCXXFLAGS = value;
				OnSettingsPropertyChanged("CommonCXXFLAGS");
				_CommonFlagsChanged = true;
			}
		}

		public IEnumerable<string> AllCompilerAndLinkerFlagsRelatedToSysroot
		{
			get
			{
				// Splits on single spaces, so repeated spaces yield empty entries. A null flag
				// string contributes one empty entry.
				return ((CommonCFLAGS ?? "").Split(' ')).Concat((CommonCXXFLAGS ?? "").Split(' '));
			}
		}

		/// <summary>
		/// Loads the GCC flag descriptions on first use and reuses the cached list afterwards.
		/// </summary>
		private BSPEngine.PropertyList ProvideGCCPropertyList()
		{
			if (_GCCPropertyList == null)
				_GCCPropertyList = KnownDataFiles.GCCFlags.Load();

			return _GCCPropertyList;
		}

		/// <summary>
		/// Opens the flags dialog on the edited text and writes the result back only on OK.
		/// Cancelling leaves e.Text unchanged.
		/// </summary>
		internal void EditCFLAGSValue(EditListEventArgs e)
		{
			using (var form = new FlagsEditorDialog())
			{
				form.PropertyList = ProvideGCCPropertyList();
				form.Value = e.Text;
				if (form.ShowDialog() == DialogResult.OK)
					e.Text = form.Value;
			}
		}

		/// <summary>
		/// Every settings property goes through here, so listeners get both the per-property
		/// notification and the coarser SettingsChanged event.
		/// </summary>
		public void OnSettingsPropertyChanged(string name)
		{
			OnPropertyChanged(name);
			SettingsChanged?.Invoke(this, EventArgs.Empty);
		}

		public event SettingsChangedHandler SettingsChanged;

		const string RELATIVE_DIR_START = "${CMAKE_SOURCE_DIR}/";

		CMakeBuildSubsystem _Tool;

		/// <summary>
		/// _Tool must be stored first, because the SelectedTarget and ConfigurationType setters
		/// called below query it.
		/// </summary>
		internal void TryUpdateProjectContext(CMakeBuildSubsystem tool, CMakeOverrides pendingChanges)
		{
			_Tool = tool;

			try
			{
				List<string> targets = new List<string>();

				int selectedIndex = -1;

				var projectData = tool.GetResolvedSettings();
				string effectiveSelectedTarget;

				// An unsaved target choice in the pending overrides wins over the saved main
				// target.
				if (pendingChanges != null && pendingChanges.MainTarget.HasValue)
					effectiveSelectedTarget = pendingChanges.MainTargetID;
				else
					effectiveSelectedTarget = tool.BuildSettings.MainCMakeTarget;

				foreach (var tg in projectData.Arguments.EnsureNotNull())
				{
					targets.Add(tg);
					if (tg == effectiveSelectedTarget)
						selectedIndex = targets.Count - 1;
				}

				// Example: targets app and tests with selected target lib give the list app,
				// tests, (Select target automatically), with index 2 selected.
				if (selectedIndex == -1)
				{
					targets.Add(AutoTargetWrapperText);
					selectedIndex = targets.Count - 1;
				}

				AllTargets = targets.ToArray();
				SelectedTarget = targets[selectedIndex];
				// Assigning SelectedTarget already loaded that target's info; this replaces it
				// with the target data from the resolved settings.
				LoadTargetSettings(projectData.Target);

				// These flags are replaced at the end when ConfigurationType is assigned, because
				// its setter loads the flags stored for that build type.
				LoadConfigSettings(projectData.Options);
				CommonPreprocessorMacros = projectData.Toolchain.PreprocessorMacros;
				CommonIncludeDirectories = projectData.Toolchain.IncludeDirectories?.Select(CMakeBuildSubsystem.ToSysrootMarker).ToArray();

				var cfg = pendingChanges?.ConfigurationType ?? tool.BuildSettings.ConfigurationType;
				// The library directory string is space-separated and empty entries are dropped.
				// The ${CMAKE_SOURCE_DIR}/ prefix is stripped so that ${CMAKE_SOURCE_DIR}/lib is
				// shown as lib.
				string[] libDirs = projectData.Toolchain.LibraryDirectories != null ? projectData.Toolchain.LibraryDirectories.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries) : new string[] { };
				for (int i = 0; i < libDirs.Length; i++)
					if (libDirs[i].StartsWith(RELATIVE_DIR_START))
						libDirs[i] = libDirs[i].Substring(RELATIVE_DIR_START.Length);
				CommonLibraryDirectories = libDirs;

				CommonCFLAGS = projectData.Toolchain.CFLAGS;
				CommonCXXFLAGS = projectData.Toolchain.CXXFLAGS;
				ConfigurationType = cfg;
			}
			finally
			{
				// Runs even if loading throws, so nothing assigned during loading is exported as a
				// user change.
				_TargetFlagsChanged = _CfgFlagsChanged = _CommonFlagsChanged = _ToolchainChanged = false;
			}
		}

		/// <summary>
		/// Moves -D flags present in both lists into macros, without the -D. Example: CFLAGS -O2
		/// -DFOO -DBAR and CXXFLAGS -DFOO -fno-rtti give the macro FOO, CFLAGS -O2 -DBAR and
		/// CXXFLAGS -fno-rtti. A -D flag found in only one list stays there.
		/// </summary>
		public void ExtractAndRemoveMacrosFromFlags(List<string> cfgCflags, List<string> cfgCxxflags, out List<string> macros)
		{
			macros = new List<string>();
			Dictionary<string, bool> dict = new Dictionary<string, bool>();
			foreach (var cfgFlag in (cfgCflags).EnsureNotNull())
				if (cfgFlag.StartsWith("-D"))
					dict[cfgFlag] = false;
			foreach (var cfgFlag in (cfgCxxflags).EnsureNotNull())
				if (cfgFlag.StartsWith("-D"))
					if (dict.ContainsKey(cfgFlag))
						dict[cfgFlag] = true;

			foreach (var kv in dict)
				if (kv.Value)
				{
					// List.Remove drops only the first matching entry from each list.
					cfgCflags.Remove(kv.Key);
					cfgCxxflags.Remove(kv.Key);
					macros.Add(kv.Key.Substring(2));
				}
		}

		/// <summary>
		/// A null CFLAGS or CXXFLAGS gives an empty list. Splitting on single spaces keeps empty
		/// tokens, which string.Join turns back into the same spacing.
		/// </summary>
		private void LoadConfigSettings(CMakeScriptReader.ConfigFlags cfgSettings)
		{
			List<string> cfgCflags = new List<string>();
			List<string> cfgCxxflags = new List<string>();
			if (cfgSettings.CFLAGS != null)
				cfgCflags.AddRange(cfgSettings.CFLAGS.Split(' '));
			if (cfgSettings.CXXFLAGS != null)
				cfgCxxflags.AddRange(cfgSettings.CXXFLAGS.Split(' '));

			ExtractAndRemoveMacrosFromFlags(cfgCflags, cfgCxxflags, out var macros);

			PreprocessorMacros = macros.ToArray();
			CFLAGS = string.Join(" ", cfgCflags.ToArray());
			CXXFLAGS = string.Join(" ", cfgCxxflags.ToArray());
		}

		private void LoadTargetSettings(CMakeScriptReader.TargetSettings targetSettings)
		{
			// The directories, names and remaining flags feed the three properties below;
			// ExportSettings turns them back into -L, -l and other flags.
			Makefile.SplitLibraryFlags(targetSettings.LinkerFlags, out var targDirs, out var targNames, out var targOtherFlags);

			for (int i = 0; i < targDirs.Count; i++)
				if (targDirs[i].StartsWith(RELATIVE_DIR_START))
					targDirs[i] = targDirs[i].Substring(RELATIVE_DIR_START.Length);

			LibraryDirectories = targDirs.ToArray();
			AdditionalLinkerInputs = targOtherFlags.ToArray();
			LibraryNames = targNames.ToArray();
		}

		/// <summary>
		/// The debug target is written on every call. The three flag groups are written only when
		/// marked changed, and each one written invalidates the IntelliSense setup.
		/// </summary>
		internal void ExportSettings(CMakeBuildSubsystemSettings settings, BuildEventArgs ectx)
		{
			if (DebugCustomProgram)
				settings.ExplicitDebugTarget = DebuggedProgram;
			else
				settings.ExplicitDebugTarget = null;

			if (_TargetFlagsChanged)
			{
				var pendingChanges = ectx.GetPendingChangesObject<CMakeOverrides>();
				string selectedName = SelectedTarget;
				if (selectedName == AutoTargetWrapperText)
					selectedName = null;
				settings.MainCMakeTarget = pendingChanges.MainTargetID = selectedName;

				// This is the array LibraryDirectories holds, so the prefix is added in place.
				// Relative paths not starting with ${ get ${CMAKE_SOURCE_DIR}/: lib becomes
				// ${CMAKE_SOURCE_DIR}/lib, while /usr/lib and ${VAR}/lib stay as they are.
				string[] allLibDirs = LibraryDirectories;
				for (int i = 0; i < allLibDirs.Length; i++)
					if (PathUtil2.IsRelative(allLibDirs[i]) && !allLibDirs[i].StartsWith("${"))
						allLibDirs[i] = RELATIVE_DIR_START + allLibDirs[i];

				// Linker flags are rebuilt as -L per directory, then -l per library name, then the
				// other inputs. For example, directory lib and name m give
				// -L${CMAKE_SOURCE_DIR}/lib -lm.
				pendingChanges.MainTarget = new CMakeScriptReader.TargetSettings()
				{
					LinkerFlags = (allLibDirs.Select(d => "-L" + d).Concat(LibraryNames.Select(d => "-l" + d)).Concat(AdditionalLinkerInputs)).ToArray(),
				};

				ectx.InvalidateIntelliSenseSetup();
			}

			if (_CfgFlagsChanged)
			{
				var pendingChanges = ectx.GetPendingChangesObject<CMakeOverrides>();

				pendingChanges.ConfigurationType = settings.ConfigurationType = ConfigurationType;

				// Each macro FOO becomes -DFOO and is combined with the stored CFLAGS or CXXFLAGS.
				// Empty strings are dropped, so a null or empty flag string adds no extra space.
				pendingChanges.ConfigFlags = new CMakeScriptReader.ConfigFlags
				{
					CFLAGS = string.Join(" ", (((PreprocessorMacros ?? new string[] { })).Select(m => ("-D" + m)).PrependSlow(CFLAGS)).Where(s => !String.IsNullOrEmpty(s)).ToArray()),
					CXXFLAGS = string.Join(" ", (((PreprocessorMacros ?? new string[] { })).Select(m => ("-D" + m)).PrependSlow(CXXFLAGS)).Where(s => !String.IsNullOrEmpty(s)).ToArray()),
				};
				ectx.InvalidateIntelliSenseSetup();
			}

			if (_CommonFlagsChanged)
			{
				var pendingChanges = ectx.GetPendingChangesObject<CMakeOverrides>();

				// Same source-relative prefixing as for the target's library directories.
				string[] allLibDirs = CommonLibraryDirectories;
				if (allLibDirs != null)
					for (int i = 0; i < allLibDirs.Length; i++)
						if (PathUtil2.IsRelative(allLibDirs[i]) && !allLibDirs[i].StartsWith("${"))
							allLibDirs[i] = RELATIVE_DIR_START + allLibDirs[i];

				// Include directories lose trailing backslashes. Library directories are joined
				// with single spaces, the form TryUpdateProjectContext splits again.
				pendingChanges.CommonSettings = new CMakeScriptReader.CommonSettings
				{
					CFLAGS = CommonCFLAGS,
					CXXFLAGS = CommonCXXFLAGS,
					LibraryDirectories = string.Join(" ", allLibDirs),
					IncludeDirectories = CommonIncludeDirectories?.Select(s => s.TrimEnd('\\')).ToArray(),
					PreprocessorMacros = CommonPreprocessorMacros,
				};

				ectx.InvalidateIntelliSenseSetup();
			}
		}

		/// <summary>
		/// Only the debug target is read from settings here. The flags are cleared afterwards, so
		/// this import by itself never causes flag groups to be exported.
		/// </summary>
		internal void ImportSettings(CMakeBuildSubsystemSettings settings)
		{
			if (String.IsNullOrEmpty(settings.ExplicitDebugTarget))
				DebugCustomProgram = false;
			else
			{
				DebugCustomProgram = true;
				DebuggedProgram = settings.ExplicitDebugTarget;
			}

			_TargetFlagsChanged = _CfgFlagsChanged = _CommonFlagsChanged = _ToolchainChanged = false;
		}
	}
}

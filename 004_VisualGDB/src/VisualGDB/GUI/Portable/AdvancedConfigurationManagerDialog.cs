/*
 * Lets the user edit a CMake project's configuration set as two ordered lists, configurations and
 * platforms, and then rebuilds the flat list of VisualGDBConfiguration objects from them.
 * ModelImpl loads entries from the project settings, or seeds them from the runtime configuration
 * names when the settings have none. Click handlers on the control call into
 * ConfigurationCollection. Every list change or entry property change sets _Changed and raises
 * SettingsChanged. BuildFinalConfigurationList emits platform-only objects, then
 * configuration-only objects, then one object per platform and configuration pair, reusing
 * original objects by key. SettingsUpdater fills missing overrides by copying XML-cloned values
 * from existing objects or project-wide defaults.
 */
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.Services;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Backend.Subsystems.Project;

namespace VisualGDB.GUI.Portable
{
	public partial class AdvancedConfigurationManagerDialog : UserControl
	{
		/// <summary>
		/// Assigned before InitializeComponent runs, and read by every click handler below.
		/// </summary>
		public ModelImpl Model { get; }

		AdvancedConfigurationManagerDialog(ModelImpl model)
		{
			Model = model;
			InitializeComponent();
		}

		/// <summary>
		/// Opens the editor as a modal window with consolidated mode off, so the platform column is
		/// shown. Cancel yields a default result whose Changed is false, so it returns null with
		/// changed false, the same as OK with no edits.
		/// </summary>
		static internal List<VisualGDBConfiguration> Run(CMakeProject project, RuntimeConfigurationSet runtimeConfigurations, out bool changed)
		{
			var model = new ModelImpl(project, runtimeConfigurations, false);
			var result = AppHost.GUIService.ShowModelBasedWindow(model);
			if (!result.Changed)
			{
				changed = false;
				return null;
			}
			changed = true;
			return result.Configurations;
		}


		/// <summary>
		/// Uses consolidated mode, which hides the platform column through PlatformsColumnWidth.
		/// The caller gets the control from CreateControl and applies edits through Validate.
		/// </summary>
		static internal IConfigurationEditor CreateConfigurationEditor(CMakeProject project, RuntimeConfigurationSet info) => new ModelImpl(project, info, true);
		public partial class ModelImpl : ObservableBase, IModalViewModelWithResult<ModelImpl.ConfigurationEditingResult>, IConfigurationEditor
		{
			/// <summary>
			/// Maps each (name, platform name) pair read from the settings to its object, so
			/// rebuilt entries reuse those objects and keep fields the dialog does not touch. A
			/// later object with the same pair replaces an earlier one.
			/// </summary>
			Dictionary<ConfigurationIdentifier, VisualGDBConfiguration> _OriginalConfigurationsByKey = new Dictionary<ConfigurationIdentifier, VisualGDBConfiguration>();
			readonly RuntimeConfigurationSet _RuntimeConfigurations;
			readonly SettingsUpdater _Updater;
			/// <summary>
			/// Runtime types of the project-wide project and debug settings at load time, or null
			/// when absent. CloneSelectedItem compares requested types against these.
			/// </summary>
			readonly Type _OriginalProjectSettingsType, _OriginalDebugSettingsType;
			readonly CMakeProject _Project;
			/// <summary>
			/// While false, BuildFinalConfigurationList returns null without building anything.
			/// </summary>
			bool _Changed;

			public ConfigurationCollection Configurations { get; }
			public ConfigurationCollection Platforms { get; }

			public bool IsConsolidatedMode { get; set; }
			/// <summary>
			/// Zero width hides the platform column in consolidated mode. Otherwise the column
			/// takes one star share.
			/// </summary>
			public GridLength PlatformsColumnWidth
			{
				get
				{
					if (IsConsolidatedMode)
						return new GridLength(0);
					return new GridLength(1, GridUnitType.Star);
				}
			}
			internal ModelImpl(CMakeProject project, RuntimeConfigurationSet runtimeConfigurations, bool isConsolidatedMode)
			{
				_Project = project;
				IsConsolidatedMode = isConsolidatedMode;

				var csettings = project.ProjectSettings;

				// Ordered dictionaries keep names in first-seen order and hold one entry per
				// distinct name.
				OrderedDictionary<string, ConfigurationEntry> configurations = new OrderedDictionary<string, ConfigurationEntry>(null);
				OrderedDictionary<string, ConfigurationEntry> platforms = new OrderedDictionary<string, ConfigurationEntry>(null);

				_RuntimeConfigurations = runtimeConfigurations;
				_Updater = new SettingsUpdater(csettings);
				_OriginalProjectSettingsType = csettings.Project?.GetType();
				_OriginalDebugSettingsType = csettings.Debug?.GetType();


				// Example: objects (Debug, null), (Debug, x64) and (null, x64) give one
				// configuration entry "Debug" and one platform entry "x64". Each entry ORs in the
				// DefinedComponents of every object that mentions its name, including the combined
				// object.
				foreach (var cfg in csettings.Configurations ?? new List<VisualGDBConfiguration>())
				{
					if (!cfg.Name.IsNullOrEmpty())
						configurations.GetOrInsert(cfg.Name, c => new ConfigurationEntry(this, c, false)).SetFlagsFrom(cfg);
					if (!cfg.PlatformName.IsNullOrEmpty())
						platforms.GetOrInsert(cfg.PlatformName, c => new ConfigurationEntry(this, c, true)).SetFlagsFrom(cfg);
					_OriginalConfigurationsByKey[new ConfigurationIdentifier(cfg.Name, cfg.PlatformName)] = cfg;
				}

				// Names are seeded from the runtime configurations only when the settings define
				// none. Seeded entries have no component flags.
				if (configurations.Count == 0)
				{
					foreach (DeviceInfo rc in runtimeConfigurations.Source.Configurations)
					{
						var configurationName = rc.ImplicitConfigurationName;
						if (!configurationName.IsNullOrEmpty())
							configurations.GetOrInsert(configurationName, c => new ConfigurationEntry(this, c, false));
					}
				}

				if (platforms.Count == 0)
				{
					foreach (DeviceInfo rc in runtimeConfigurations.Source.Configurations)
					{
						var platformName = rc.ImplicitPlatformName;
						if (!platformName.IsNullOrEmpty())
							platforms.GetOrInsert(platformName, c => new ConfigurationEntry(this, c, true));
					}
				}


				Configurations = new ConfigurationCollection(this, configurations.Values, false);
				Platforms = new ConfigurationCollection(this, platforms.Values, true);

				// Subscribed only after the lists are filled, so the initial population raises
				// nothing.
				Configurations.Entries.CollectionChanged += CollectionChanged;
				Platforms.Entries.CollectionChanged += CollectionChanged;
				// Needed because each ConfigurationEntry constructor sets Name and Mergeable,
				// whose notifications set _Changed to true during loading.
				_Changed = false;

			}

			/// <summary>
			/// Each call creates a new control bound to this same model.
			/// </summary>
			public UserControl ConfigureWindowAndCreateControl(PortableGUIService service, ModalContentWindow window, BottomButtonBar bar) => new AdvancedConfigurationManagerDialog(this);

			public event EventHandler SettingsChanged;

			object IConfigurationEditor.CreateControl() => new AdvancedConfigurationManagerDialog(this);

			/// <summary>
			/// The "is var list" pattern always matches, so only changed decides the outcome. Null
			/// means nothing to apply. Otherwise the built list is wrapped so Apply can push it to
			/// the project.
			/// </summary>
			IConfigApplier IConfigurationEditor.Validate()
			{
				if (BuildFinalConfigurationList(out bool changed) is var list && changed)
					return new ValidatedResult(this, list);
				else return null;
			}

			/// <summary>
			/// Any button other than OK gives the default struct, whose Changed and IsValid are
			/// both false. On OK with no edits, Changed is false and Configurations is null.
			/// </summary>
			public ConfigurationEditingResult CompleteOrThrow(ModalDialogButtonClickedEventArgs args)
			{
				if (args.CommonButton != CommonBarButton.OK)
					return new ConfigurationEditingResult();


				return new ConfigurationEditingResult(BuildFinalConfigurationList(out bool changed), changed);
			}

			/// <summary>
			/// Only the two-argument constructor sets IsValid. A default value leaves it false.
			/// </summary>
			public struct ConfigurationEditingResult
			{
				public readonly List<VisualGDBConfiguration> Configurations;
				public readonly bool Changed, IsValid;

				public ConfigurationEditingResult(List<VisualGDBConfiguration> configurations, bool changed)
				{
					Configurations = configurations;
					Changed = changed;
					IsValid = true;
				}
			}

			/// <summary>
			/// Holds the list built at validation time. Apply sends that snapshot to the project,
			/// so edits made afterwards are not included.
			/// </summary>
			public class ValidatedResult : IConfigApplier
			{
				private readonly ModelImpl _Model;
				private readonly List<VisualGDBConfiguration> _Configurations;

				public ValidatedResult(ModelImpl model, List<VisualGDBConfiguration> configurations)
				{
					_Model = model;
					_Configurations = configurations;
				}

				public void Apply()
				{
					_Model._Project.ApplySolutionChanges(_Configurations);
				}
			}

			/// <summary>
			/// Shared by both Entries collections. Adding, removing, moving or clearing rows all
			/// mark the model changed.
			/// </summary>
			void CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
			{
				_Changed = true;
				SettingsChanged?.Invoke(this, EventArgs.Empty);
			}

			/// <summary>
			/// Original objects found by key are modified in place and returned in the list rather
			/// than copied.
			/// </summary>
			public List<VisualGDBConfiguration> BuildFinalConfigurationList(out bool changed)
			{
				changed = _Changed;
				if (!changed)
					return null;

				var baseConfigs = BuildUnspecializedFinalEntries(Configurations.Entries, false); ;
				var basePlatforms = BuildUnspecializedFinalEntries(Platforms.Entries, true);
				var newList = BuildSpecializedFinalEntries();

				return basePlatforms.Concat(baseConfigs).Concat(newList).ToList();
			}

			private List<VisualGDBConfiguration> BuildUnspecializedFinalEntries(IEnumerable<ConfigurationEntry> highLevelEntries, bool isPlatformList)
			{
				var newList = new List<VisualGDBConfiguration>();
				// Flags set on every row of the opposite list are left out of this list's
				// unspecialized objects, because the specialized pass creates a combined object
				// carrying them for every pair. An empty opposite list yields 0, so nothing is
				// removed.
				var definedForEveryOpposingRow = DefinedForAll(isPlatformList ? Configurations.Entries : Platforms.Entries); //We should unset the flags that were formally defined but actually overridden by a specialized object

				var expectedNames = isPlatformList ? _RuntimeConfigurations.PlatformConfigurationNames : _RuntimeConfigurations.RegularConfigurationNames;
				// When the names equal the runtime defaults in the same order, and no row has
				// remaining flags or a CMake extension, no unspecialized objects are emitted for
				// this list at all.
				if (highLevelEntries.Select(e => e.Name).SequenceEqual(expectedNames) && highLevelEntries.FirstOrDefault(e => (e.Components & ~definedForEveryOpposingRow) != 0 || e.Mergeable?.ExportExtension() != null) == null)
					return newList;

				foreach (var highLevelEntry in highLevelEntries)
				{
					var targetComponents = highLevelEntry.Components & ~definedForEveryOpposingRow;
					// A configuration-only object is keyed (OriginalName, null) and a
					// platform-only object is keyed (null, OriginalName). A renamed row therefore
					// still finds its object. A cloned row's OriginalName is its new name, so it
					// normally gets a fresh object.
					if (!_OriginalConfigurationsByKey.TryGetValue(new ConfigurationIdentifier(isPlatformList ? null : highLevelEntry.OriginalName, !isPlatformList ? null : highLevelEntry.OriginalName), out var cfgObj))
						cfgObj = new VisualGDBConfiguration();

					if (isPlatformList)
						cfgObj.PlatformName = highLevelEntry.Name;
					else
						cfgObj.Name = highLevelEntry.Name;
					// Null when the CMake model holds nothing, which clears any extension the
					// reused object had.
					cfgObj.MergeableBuildSettingsExtension = highLevelEntry.Mergeable?.ExportExtension();
					// A configuration row passes itself as original config; a platform row passes
					// itself as original platform and as current platform, so its requested
					// settings types apply.
					_Updater.UpdateConfigurationObjectFields(cfgObj, targetComponents, isPlatformList ? null : highLevelEntry.OriginalEntry, !isPlatformList ? null : highLevelEntry.OriginalEntry, isPlatformList ? highLevelEntry : null);
					newList.Add(cfgObj);
				}


				return newList;
			}

			private List<VisualGDBConfiguration> BuildSpecializedFinalEntries()
			{
				List<VisualGDBConfiguration> newList = new List<VisualGDBConfiguration>();
				foreach (var lplatform in Platforms.Entries)
				{
					foreach (var lconfig in Configurations.Entries)
					{
						// Example: a configuration with Build|Debug and a platform with Debug give
						// a combined object carrying only Debug. A zero intersection produces no
						// object for that pair.
						var targetComponents = lplatform.Components & lconfig.Components;
						if (targetComponents != 0)
						{
							ConfigurationIdentifier cfgKey = new ConfigurationIdentifier(lconfig.OriginalName, lplatform.OriginalName);

							if (!_OriginalConfigurationsByKey.TryGetValue(cfgKey, out var cfgObj))
								cfgObj = new VisualGDBConfiguration();

							cfgObj.Name = lconfig.Name;
							cfgObj.PlatformName = lplatform.Name;
							_Updater.UpdateConfigurationObjectFields(cfgObj, targetComponents, lconfig.OriginalEntry, lplatform.OriginalEntry, lplatform);

							newList.Add(cfgObj);

						}
					}
				}

				return newList;
			}


			/// <summary>
			/// Returns the intersection of all rows' flags; the null seed takes the first row as
			/// is. Example: {Build|Debug, Debug} gives Debug. An empty sequence gives the enum's
			/// zero value.
			/// </summary>
			private ConfigurationComponents DefinedForAll(IEnumerable<ConfigurationEntry> entries)
			{
				ConfigurationComponents? all = default;

				foreach (var entry in entries)
				{
					if (all != null)
						all &= entry.Components;
					else
						all = entry.Components;
				}

				return all.GetValueOrDefault();

			}

			/// <summary>
			/// The platform list is checked first. An entry found in neither list throws, and the
			/// click handler shows the error.
			/// </summary>
			public void RemoveItem(ConfigurationEntry entry)
			{
				if (Platforms.Entries.Contains(entry))
				{
					Platforms.RemoveEntry(entry);
					return;
				}
				else if (Configurations.Entries.Contains(entry))
				{
					Configurations.RemoveEntry(entry);
					return;
				}

				throw new Exception("Could not find matching collection");
			}

			/// <summary>
			/// Replaces the list with flag-less rows named from the runtime defaults. Any other
			/// collection throws.
			/// </summary>
			public void ResetCollectionToDefaults(ConfigurationCollection coll)
			{
				if (coll == Configurations)
					Configurations.ResetToDefaults(_RuntimeConfigurations.RegularConfigurationNames);
				else if(coll == Platforms)
					Platforms.ResetToDefaults(_RuntimeConfigurations.PlatformConfigurationNames);
				else
					throw new Exception("Unknown collection");
			}

			public class ConfigurationEntry : ObservableBase
			{
				/// <summary>
				/// Bit set of the components this row overrides. Each Separate* property toggles
				/// one bit, and cloning copies the whole field.
				/// </summary>
				public ConfigurationComponents _PresentComponents;
				public readonly ConfigurationEntry OriginalEntry;
				public readonly Type NewProjectSettingsType, NewDebugSettingsType;
				public readonly ModelImpl Model;
				public readonly string OriginalName;
				/// <summary>
				/// Model must be assigned before Name, because the Name setter calls
				/// OnPropertyChanged, which dereferences Model. For a clone, OriginalEntry points
				/// at the root of the clone chain, so settings are looked up from the row the chain
				/// began with. A clone starts with an empty CMake model.
				/// </summary>
				public ConfigurationEntry(ModelImpl model, string name, bool isPlatform, ConfigurationEntry source = null, Type newProjectSettingsType = null, Type newDebugSettingsType = null)
				{
					Model = model;
					Name = OriginalName = name;
					IsPlatform = isPlatform;
					OriginalEntry = source?.OriginalEntry ?? source;
					if (source != null)
						_PresentComponents = source._PresentComponents;
					NewProjectSettingsType = newProjectSettingsType;
					NewDebugSettingsType = newDebugSettingsType;
					Mergeable = new CMakeModel(null, isPlatform);

				}

				/// <summary>
				/// Marks the model changed before notifying bindings and then raises
				/// SettingsChanged. Nested CMake property changes arrive here too.
				/// </summary>
				protected override void OnPropertyChanged(string name)
				{
					Model._Changed = true;
					base.OnPropertyChanged(name);
					Model.SettingsChanged?.Invoke(Model, EventArgs.Empty);
				}

				public bool IsPlatform { get; }

				string _Name;
				public string Name
				{
					get => _Name;
					set
					{
						_Name = value;
						OnPropertyChanged(nameof(Name));
					}
				}

				CMakeModel _CMake;
				/// <summary>
				/// Unsubscribes from the replaced model so it can no longer mark the entry changed.
				/// Nested changes are forwarded as "Mergeable.&lt;property&gt;".
				/// </summary>
				public CMakeModel Mergeable
				{
					get => _CMake;
					set
					{
						if (_CMake != null)
							_CMake.PropertyChanged -= Mergeable_PropertyChanged;
						_CMake = value;
						OnPropertyChanged(nameof(Mergeable));
						if (value != null)
							value.PropertyChanged += Mergeable_PropertyChanged;
					}
				}

				private void Mergeable_PropertyChanged(object sender, PropertyChangedEventArgs e)
				{
					OnPropertyChanged(nameof(Mergeable) + "." + e.PropertyName);
				}

				/// <summary>
				/// Maps to the VisualGDBProject bit. SeparateBuild and SeparateDebug below follow
				/// the same pattern for their own bits.
				/// </summary>
				public bool SeparateProject
				{
					get => _PresentComponents.HasFlag(ConfigurationComponents.VisualGDBProject);
					set
					{
						if (value)
							_PresentComponents |= ConfigurationComponents.VisualGDBProject;
						else
							_PresentComponents &= ~ConfigurationComponents.VisualGDBProject;
						OnPropertyChanged(nameof(SeparateProject));
					}
				}

				public bool SeparateBuild
				{
					get => _PresentComponents.HasFlag(ConfigurationComponents.BuildSettings);
					set
					{
						if (value)
							_PresentComponents |= ConfigurationComponents.BuildSettings;
						else
							_PresentComponents &= ~ConfigurationComponents.BuildSettings;
						OnPropertyChanged(nameof(SeparateBuild));
					}
				}

				public bool SeparateDebug
				{
					get => _PresentComponents.HasFlag(ConfigurationComponents.DebugSettings);
					set
					{
						if (value)
							_PresentComponents |= ConfigurationComponents.DebugSettings;
						else
							_PresentComponents &= ~ConfigurationComponents.DebugSettings;
						OnPropertyChanged(nameof(SeparateDebug));
					}
				}

				public override string ToString() => Name;

				/// <summary>
				/// ORs flags and never clears them, so a row ends up with the union for its name.
				/// Only objects that are not fully specialized replace the CMake model, and the
				/// last such object wins.
				/// </summary>
				public void SetFlagsFrom(VisualGDBConfiguration cfg)
				{
					_PresentComponents |= cfg.DefinedComponents;
					if (!cfg.IsFullySpecialized)
						Mergeable = new CMakeModel(cfg.MergeableBuildSettingsExtension, IsPlatform);
				}

				public ConfigurationComponents Components => _PresentComponents;

				public class CMakeModel : ObservableBase
				{
					private string[] _AdditionalMacros;
					private string _BuildType;
					private bool _IsExpanded;
					public string[] AdditionalDefinitions
					{
						get => _AdditionalMacros;
						set
						{
							_AdditionalMacros = value;
							OnPropertyChanged(nameof(AdditionalDefinitions));
							OnPropertyChanged(nameof(Summary));
						}
					}
					public string BuildType
					{
						get => _BuildType;
						set
						{
							_BuildType = value;
							OnPropertyChanged(nameof(BuildType));
							OnPropertyChanged(nameof(Summary));
						}
					}

					public bool IsExpanded
					{
						get => _IsExpanded;
						set
						{
							_IsExpanded = value;
							OnPropertyChanged(nameof(IsExpanded));
						}
					}

					

					/// <summary>
					/// Example: two additional definitions plus a build type give a count of 3,
					/// formatted by FormatCount. When both are empty the result is "none".
					/// </summary>
					public string Summary
					{
						get
						{
							if (AdditionalDefinitions.IsNullOrEmpty() && string.IsNullOrEmpty(BuildType))
								return "none";

							var count = (AdditionalDefinitions?.Length ?? 0);
							if (!string.IsNullOrEmpty(BuildType))
								count++;
							return KeyValueSplitter.FormatCount(count, "definition", KeyValueSplitter.LocalizationKey.Plural);
						}
					}

					/// <summary>
					/// Offers the names of the CMakeBuildType values in the order Enum.GetValues
					/// returns them.
					/// </summary>
					public string[] BuildTypes
					{
						get
						{
							return Enum.GetValues(typeof(CMakeBuildSubsystemSettings.CMakeBuildType)).OfType<object>().Select(o => o.ToString()).ToArray();
						}
					}

					/// <summary>
					/// Platform rows cannot hold a build type. Only a CMake extension is read; any
					/// other extension, or null, leaves both fields null. Notifications raised here
					/// reach no one, because the Mergeable setter subscribes only after assignment.
					/// </summary>
					public CMakeModel(MergeableBuildSubsystemSettingsExtensionBase extension, bool isPlatform)
					{
						CanHaveBuildType = !isPlatform;

						if(extension is MergeableCMakeBuildSubsystemSettingsExtension cmakeExtension)
						{
							AdditionalDefinitions = cmakeExtension.AdditionalDefinitions;
							BuildType = cmakeExtension.BuildTypeOverride;
						}
					}

					/// <summary>
					/// An empty build type counts as none, and platform models always drop it. Null
					/// means nothing to export, so callers treat it as no extension. A platform
					/// model with only a build type therefore exports null.
					/// </summary>
					public MergeableCMakeBuildSubsystemSettingsExtension ExportExtension()
					{
						var buildType = BuildType == "" || !CanHaveBuildType ? null : BuildType;
						if (buildType == null && AdditionalDefinitions.IsNullOrEmpty())
							return null;

						return new MergeableCMakeBuildSubsystemSettingsExtension
						{
							BuildTypeOverride = buildType,
							AdditionalDefinitions = _AdditionalMacros
						};
					}

					public bool CanHaveBuildType { get; }

				}
			}

			/// <summary>
			/// Wraps one of the two lists together with its selection and the list-level commands.
			/// </summary>
			public class ConfigurationCollection : ObservableBase, IConfigurationCollectionModel, INotifyPropertyChanged
			{
				private readonly ModelImpl _Model;
				public ObservableCollection<ConfigurationEntry> Entries { get; }
				ConfigurationEntry _SelectedEntry;
				public ConfigurationEntry SelectedEntry
				{
					get => _SelectedEntry;
					set
					{
						_SelectedEntry = value;
						OnPropertyChanged(nameof(SelectedEntry));
					}
				}

				public bool IsPlatformList { get; }

				public string ResetText => "Delete all " + Noun + "s and reset to defaults";
				public ConfigurationCollection(ModelImpl model, IEnumerable<ConfigurationEntry> entries, bool isPlatforms)
				{
					_Model = model;
					Entries = new ObservableCollection<ConfigurationEntry>(entries);
					IsPlatformList = isPlatforms;
				}

				public string Noun => IsPlatformList ? "platform" : "configuration";

				/// <summary>
				/// Clones the selected row, or the last row when none is selected. The name is
				/// split into text plus trailing digits, and the number is incremented until no row
				/// has that name. Example: "Debug" gives index 0, then 1, then "Debug2". "Release2"
				/// gives "Release3" unless that name is taken.
				/// </summary>
				public void CloneSelectedItem(Type newProjectSettingsType = null, Type newDebugSettingsType = null)
				{
					var entry = SelectedEntry ?? Entries.LastOrDefault() ?? throw new Exception("Could not find an entry to clone");

					var name = entry.Name;
					int delta = name.Length - 1;
					while (delta > 0 && char.IsDigit(name[delta]))
						delta--;
					var prefix = name.Substring(0, delta + 1);

					int.TryParse(name.Substring(delta + 1), out int index);
					if (index == 0)
						index = 1;

					// The clone goes directly after its source. If the source is not in the list,
					// Count-1 makes the insert position the end.
					var next = Entries.IndexOf(entry);

					if (next == -1)
						next = Entries.Count - 1;

					string result = null;
					do
					{
						result = prefix + ++index;
					} while (Entries.FirstOrDefault(e => e.Name == result) != null);

					var item = new ConfigurationEntry(entry.Model, result, IsPlatformList, entry, newProjectSettingsType, newDebugSettingsType);
					// The separate project or debug flag is forced only when the requested type
					// differs from the project-wide type seen at load time.
					if (newProjectSettingsType != null && _Model._OriginalProjectSettingsType != newProjectSettingsType)
						item.SeparateProject = true;
					if (newDebugSettingsType != null && _Model._OriginalDebugSettingsType != newDebugSettingsType)
						item.SeparateDebug = true;
					Entries.Insert(next + 1, item);
					SelectedEntry = item;
				}

				/// <summary>
				/// The target is clamped to the list bounds. Example: delta -1 on the first row
				/// clamps to 0 and returns without moving.
				/// </summary>
				public void MoveSelectedItem(int delta)
				{
					if (SelectedEntry == null)
						throw new Exception("Please select a " + Noun + " first.");

					var index = Entries.IndexOf(SelectedEntry);
					if (index == -1)
						return;

					var newIndex = index + delta;
					if (newIndex < 0)
						newIndex = 0;
					if (newIndex >= Entries.Count)
						newIndex = Entries.Count - 1;
					if (index == newIndex)
						return;

					Entries.Move(index, newIndex);
				}

				/// <summary>
				/// The last row cannot be removed. Removing a row not in the list changes nothing
				/// and raises no event.
				/// </summary>
				public void RemoveEntry(ConfigurationEntry entry)
				{
					if (Entries.Count == 1)
						throw new Exception("Cannot remove the last " + Noun + ". Use the 'reset' button below to restore default " + Noun + "s.");
					Entries.Remove(entry);

				}

				/// <summary>
				/// Clear and each Add raise CollectionChanged, so a reset marks the model changed.
				/// </summary>
				public void ResetToDefaults(string[] names)
				{
					if (names.IsNullOrEmpty())
						throw new Exception("Default " + Noun + "s are not defined");
					Entries.Clear();
					foreach (var name in names)
						Entries.Add(new ConfigurationEntry(_Model, name, IsPlatformList));
				}
			}


			/// <summary>
			/// Fills override fields of an output object by copying from existing configurations or
			/// project-wide settings.
			/// </summary>
			class SettingsUpdater : SettingsUpdaterBase
			{
				/// <summary>
				/// Captured once from the settings at construction; all lookups search this list in
				/// its order.
				/// </summary>
				IEnumerable<VisualGDBConfiguration> _AllConfigurations;
				readonly VisualGDBProjectSettings2 _Settings;
				public SettingsUpdater(VisualGDBProjectSettings2 settings)
				{
					_AllConfigurations = settings.Configurations ?? new List<VisualGDBConfiguration>();
					_Settings = settings;
				}

				/// <summary>
				/// Leaves an already set value alone. Otherwise it takes the first object, in
				/// settings order, that matches and has a non-null value. Chained calls therefore
				/// act as successive fallbacks.
				/// </summary>
				void TryLookupValueIfMissing<_Ty>(ref _Ty value, Func<VisualGDBConfiguration, bool> predicate, Func<VisualGDBConfiguration, _Ty> getter) where _Ty : class
				{
					if (value != null)
						return;
					foreach (var configuration in _AllConfigurations)
					{
						if (predicate(configuration))
						{
							var settings = getter(configuration);
							if (settings != null)
							{
								value = settings;
								break;
							}
						}
					}
				}

				/// <summary>
				/// Clears the field when the component is not requested and keeps an existing
				/// value. An empty field is filled from the first hit among: the object matching
				/// both original names; any object with the same name on this object's own axis;
				/// the project-wide default; any object named on that axis; any object. Objects
				/// with neither name stay empty. The value found is cloned, so output objects never
				/// share an instance with the source.
				/// </summary>
				void UpdateSingleField<_Ty>(VisualGDBConfiguration cfgObj, ConfigurationComponents components, ConfigurationComponents component, Func<VisualGDBConfiguration, _Ty> getter, Action<VisualGDBConfiguration, _Ty> setter, Func<VisualGDBProjectSettings2, _Ty> optionalDefaultGetter, ConfigurationEntry originalConfig, ConfigurationEntry originalPlatform) where _Ty : class
				{
					if ((components & component) != 0)
					{
						if (getter(cfgObj) == null && (cfgObj.Name != null || cfgObj.PlatformName != null))
						{
							_Ty newValue = default;
							if (originalConfig != null || originalPlatform != null)
							{
								var sourcePlatformName = originalPlatform?.OriginalName ?? cfgObj.PlatformName;
								var sourceConfigName = originalConfig?.OriginalName ?? cfgObj.Name;
								TryLookupValueIfMissing(ref newValue, (c) => c.PlatformName == sourcePlatformName && c.Name == sourceConfigName, getter);
							}
							if (newValue == null)
							{
								// Any object with a platform name, including combined ones,
								// searches along the platform axis.
								var isPlatform = cfgObj.PlatformName != null;
								var originalEntry = isPlatform ? originalPlatform : originalConfig;

								if (originalEntry != null)
									TryLookupValueIfMissing(ref newValue, (c) => (isPlatform ? c.PlatformName : c.Name) == originalEntry.OriginalName, getter);

								if (newValue == null && optionalDefaultGetter != null)
									newValue = optionalDefaultGetter(_Settings);

								TryLookupValueIfMissing(ref newValue, (c) => (isPlatform ? c.PlatformName : c.Name) != null, getter);
								TryLookupValueIfMissing(ref newValue, (c) => true, getter);
							}
							if (newValue != null)
							{
								var cloneOfNewValue = CloneSettingsRelatedObject(newValue);
								setter(cfgObj, cloneOfNewValue);
							}
						}
					}
					else
						setter(cfgObj, default);
				}

				/// <summary>
				/// Runs one fill per component. Project, build and debug overrides can fall back to
				/// project-wide settings, but extensions cannot. If the current platform requests a
				/// different type than the one copied, the copy is replaced by a new default
				/// instance of the requested type. Example: a Windows clone of a Linux platform
				/// gets a fresh WindowsProjectSubsystemSettings.
				/// </summary>
				public void UpdateConfigurationObjectFields(VisualGDBConfiguration cfgObj, ConfigurationComponents components, ConfigurationEntry originalConfig, ConfigurationEntry originalPlatform, ConfigurationEntry currentPlatform)
				{
					UpdateSingleField(cfgObj, components,
						ConfigurationComponents.VisualGDBProject,
						c => c.ProjectSettingsOverride,
						(c, v) => c.ProjectSettingsOverride = v,
						s => s.Project, originalConfig, originalPlatform);
					UpdateSingleField(cfgObj, components,
						ConfigurationComponents.BuildSettings,
						c => c.BuildSettingsOverride,
						(c, v) => c.BuildSettingsOverride = v,
						s => s.Build, originalConfig, originalPlatform);
					UpdateSingleField(cfgObj, components,
						ConfigurationComponents.DebugSettings,
						c => c.DebugSettingsOverride,
						(c, v) => c.DebugSettingsOverride = v,
						s => s.Debug, originalConfig, originalPlatform);

					UpdateSingleField(cfgObj, components,
						ConfigurationComponents.ProjectExtension,
						c => c.ProjectSettingsExtension,
						(c, v) => c.ProjectSettingsExtension = v,
						null, originalConfig, originalPlatform);
					UpdateSingleField(cfgObj, components,
						ConfigurationComponents.BuildExtension,
						c => c.BuildSettingsExtension,
						(c, v) => c.BuildSettingsExtension = v,
						null, originalConfig, originalPlatform);
					UpdateSingleField(cfgObj, components,
						ConfigurationComponents.DebugSettings,
						c => c.DebugSettingsExtension,
						(c, v) => c.DebugSettingsExtension = v,
						null, originalConfig, originalPlatform);

					if (currentPlatform?.NewProjectSettingsType != null && cfgObj.ProjectSettingsOverride != null && cfgObj.ProjectSettingsOverride.GetType() != currentPlatform.NewProjectSettingsType)
						cfgObj.ProjectSettingsOverride = (ProjectSubsystemSettingsBase)Activator.CreateInstance(currentPlatform.NewProjectSettingsType);
					if (currentPlatform?.NewDebugSettingsType != null && cfgObj.DebugSettingsOverride != null && cfgObj.DebugSettingsOverride.GetType() != currentPlatform.NewDebugSettingsType)
						cfgObj.DebugSettingsOverride = (DebugSubsystemSettingsBase)Activator.CreateInstance(currentPlatform.NewDebugSettingsType);
				}
			}
		}

		/// <summary>
		/// Errors from the model, such as having nothing to clone, are shown in an error dialog
		/// instead of propagating.
		/// </summary>
		private void AddConfiguration_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.Configurations.CloneSelectedItem();
			}
			catch (Exception ex)
			{
				Dialogs2.ShowError(ex);
			}
		}

		private void AddLinuxPlatform_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.Platforms.CloneSelectedItem(typeof(LinuxProjectSubsystemSettings), typeof(RemoteDebugSubsystemSettings));
			}
			catch (Exception ex)
			{
				Dialogs2.ShowError(ex);
			}
		}

		private void AddWindowsPlatform_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.Platforms.CloneSelectedItem(typeof(WindowsProjectSubsystemSettings), typeof(LocalDebugSubsystemSettings));
			}
			catch (Exception ex)
			{
				Dialogs2.ShowError(ex);
			}
		}

		private void RemoveItem_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// The clicked element's DataContext is the row to remove. Any other context is
				// ignored.
				var entry = (sender as FrameworkElement)?.DataContext as ModelImpl.ConfigurationEntry;
				if (entry != null)
					Model.RemoveItem(entry);
			}
			catch (Exception ex)
			{
				Dialogs2.ShowError(ex);
			}
		}

		private void MoveDown_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// The button's DataContext is the list to reorder. Anything else makes the call a
				// no-op.
				var entry = (sender as FrameworkElement)?.DataContext as ModelImpl.ConfigurationCollection;
				entry?.MoveSelectedItem(+1);
			}
			catch (Exception ex)
			{
				Dialogs2.ShowError(ex);
			}
		}

		private void MoveUp_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				var entry = (sender as FrameworkElement)?.DataContext as ModelImpl.ConfigurationCollection;
				entry?.MoveSelectedItem(-1);
			}
			catch (Exception ex)
			{
				Dialogs2.ShowError(ex);
			}
		}

		private void ResetToDefaults_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// A null or unrecognized collection makes ResetCollectionToDefaults throw, and the
				// error is shown.
				var coll = (sender as FrameworkElement)?.DataContext as ModelImpl.ConfigurationCollection;
				Model.ResetCollectionToDefaults(coll);
			}
			catch (Exception ex)
			{
				Dialogs2.ShowError(ex);
			}
		}

		private void ShowHelp_Click(object sender, RoutedEventArgs e)
		{
			HelpTopics.OpenHelpTopic(HelpTopics.HelpTopic.CMakeMultiplatform);
		}

		/// <summary>
		/// Deep-copies settings objects by serializing them to memory and reading them back. The
		/// serializer is created on first use with an object root plus
		/// VisualGDBProjectSettings2.SerializationTypes, then reused.
		/// </summary>
		public class SettingsUpdaterBase
		{
			System.Xml.Serialization.XmlSerializer _Serializer;
			public _Ty CloneSettingsRelatedObject<_Ty>(_Ty obj)
			{
				if (_Serializer == null)
					_Serializer = new System.Xml.Serialization.XmlSerializer(typeof(object), VisualGDBProjectSettings2.SerializationTypes);

				using (var ms = new System.IO.MemoryStream())
				{
					_Serializer.Serialize(ms, obj);
					ms.Position = 0;
					return (_Ty)_Serializer.Deserialize(ms);
				}
			}
		}
	}
}

/*
 * Lets the user edit a copy of a CMake preset collection, plus per-preset override flags for the
 * project, build and debug settings, either in a modal dialog or as an embedded configuration
 * editor. ModelImpl reparses the presets into a copy and raises its own SettingsChanged whenever
 * that copy changes. On OK, or through Validate and then Apply, it commits pending edits, rewrites
 * every dirty preset file through the active session's editor and builds override configurations
 * from OverrideManager. Run shows the dialog and unwraps the Result, while
 * CreateConfigurationEditor returns the model in consolidated mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.IO;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.Services;
using VisualGDB.WPF;
using VisualGDB.CMakeClient;
using VisualGDB.GUI.Portable;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Controls.Basic;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Debugging;
using static VisualGDB.GUI.Portable.AdvancedConfigurationManagerDialog;

namespace VisualGDB.WPF.CMake
{
	partial class CMakePresetListEditDialog : UserControl
	{
		/// <summary>
		/// Private, so the view is only created through the model's ConfigureWindowAndCreateControl
		/// or CreateControl, each of which returns a new instance.
		/// </summary>
		private CMakePresetListEditDialog(ModelImpl model) { Model = model; InitializeComponent(); }

		public ModelImpl Model { get; }


		/// <summary>
		/// default(Result) has IsValid false, which is how a cancelled dialog is told apart,
		/// because the constructor always sets IsValid to true.
		/// </summary>
		public struct Result
		{
			public readonly List<VisualGDBConfiguration> Configurations;
			public readonly bool Changed;
			public readonly bool IsValid;
			public Result(List<VisualGDBConfiguration> configurations, bool changed) { Configurations = configurations; Changed = changed; IsValid = true; }
		}

		public partial class ModelImpl : ObservableBase, IModalViewModelWithResult<Result>, IConfigurationEditor
		{
			public string InitialSelection { get; }
			public object ProjectContext { get; }
			public bool IsConsolidatedMode { get; }
			public CMakePresetCollection Presets { get; }

			public event EventHandler SettingsChanged;

			/// <summary>
			/// project must not be null, because its ProjectSettings are read before anything else.
			/// The override manager is created first because the reparsed copy is given it.
			/// </summary>
			public ModelImpl(CMakePresetCollection presets, IToolchainProvider2 fsAccessor, PathSegments optionalProjectContext, CMakeProject project, bool isConsolidatedMode)
			{
				_OverrideManager = new OverrideManager(project.ProjectSettings);
				Presets = presets.ReparseIntoCopy(fsAccessor, _OverrideManager);
				_Project = project;
				_FSAccessor = fsAccessor;
				_OptionalProjectContext = optionalProjectContext;
				InitialSelection = project?.ActiveConfiguration?.ImplicitConfigurationName;
				ProjectContext = optionalProjectContext;
				IsConsolidatedMode = isConsolidatedMode;

				// Changes to the preset copy are re-raised with this model as the sender.
				Presets.SettingsChanged += OnPresetsSettingsChanged;
			}

			void OnPresetsSettingsChanged(object sender, EventArgs e)
			{
				SettingsChanged?.Invoke(this, EventArgs.Empty);
			}



			public UserControl ConfigureWindowAndCreateControl(Dravidor.GUI.Portable.Services.PortableGUIService service, ModalContentWindow window, BottomButtonBar bar)
			{
				return new CMakePresetListEditDialog(this);
			}

			/// <summary>
			/// Any button other than OK returns default(Result). Otherwise pending edits are
			/// committed and the dirty files are snapshotted, and Changed is true if at least one
			/// file was dirty.
			/// </summary>
			public Result CompleteOrThrow(ModalDialogButtonClickedEventArgs args)
			{
				if (args.CommonButton != CommonBarButton.OK)
					return default(Result);

				Presets.TriggerFinalCommit();
				var changedFiles = Presets.DirtyFiles.ToArray();
				bool changed = changedFiles.Length > 0;
				foreach (var file in changedFiles)
				{
					// A file that does not exist yet is created empty on disk only when there is
					// no filesystem accessor. With an accessor it throws.
					if(file.CreatePending)
					{
						if (_FSAccessor == null)
							File.WriteAllText(file.FullPath, "");
						else
							throw new NotImplementedException("Missing " + file.FullPath);
					}
					var newLines = file.BuildNewLines();
					// Replaces the whole buffer, from offset 0 to its current length, with the
					// rebuilt lines and saves it. On failure the user may retry. Any other choice
					// throws OperationCanceledException, and files already written in earlier
					// iterations stay written.
					while (true)
					{
						try
						{
							var accessor = AppHost.ActionRunner.ActiveSession.Open(file.FullPath, -1, -1, CsvOpenMode.Edit);
							accessor.ReplaceText(0, accessor.GetFileContents().Length, newLines);
							accessor.UpdateFileOnDisk();
							break;
						}
						catch (Exception ex)
						{
							if (Dialogs2.ShowError("{0}", ex, CommonMessageBoxButtons.RetryCancel) != CommonDialogResult.Retry)
								throw new OperationCanceledException();
						}
					}
				}
				// The override configurations are passed back through the result, so Run returns
				// them after OK.
				return new Result(_OverrideManager.ComputeConfigurationObjects(), changed);
			}

			public object CreateControl()
			{
				return new CMakePresetListEditDialog(this);
			}

			class OverrideManager : IConfigurationOverrides
			{
				/// <summary>
				/// Tracks which of the three sections a preset overrides. The flags start from
				/// whichever override objects the existing configuration already has.
				/// </summary>
				class ConfigurationWrapper
				{
					VisualGDBConfiguration _OriginalConfiguration;
					public bool OverrideProject, OverrideBuild, OverrideDebug;

					public ConfigurationWrapper(VisualGDBConfiguration original)
					{
						_OriginalConfiguration = original;
						if(original != null)
						{
							OverrideProject = original.ProjectSettingsOverride != null;
							OverrideBuild = original.BuildSettingsOverride != null;
							OverrideDebug = original.DebugSettingsOverride != null;
						}

					}

					/// <summary>
					/// Returns null when no flag is set, so that preset produces no configuration.
					/// Flagged sections keep an existing override or clone the base section, and
					/// unflagged ones are cleared. For example, an original with only a Build
					/// override, with Debug newly flagged, keeps Build, clones base Debug and
					/// leaves Project null.
					/// </summary>
					public VisualGDBConfiguration ExportConfiguration(VisualGDBProjectSettings2 baseSettings, SettingsUpdaterBase updater, string name)
					{
						if (!OverrideProject && !OverrideBuild && !OverrideDebug)
							return null;

						var ret = _OriginalConfiguration?.ShallowClone() ?? new VisualGDBConfiguration();
						ret.Name = name;

						ret.ProjectSettingsOverride = OverrideProject ? (ret.ProjectSettingsOverride ?? updater.CloneSettingsRelatedObject<ProjectSubsystemSettingsBase>(baseSettings.Project)) : null;
						ret.BuildSettingsOverride = OverrideBuild ? (ret.BuildSettingsOverride ?? updater.CloneSettingsRelatedObject<BuildSubsystemSettingsBase>(baseSettings.Build)) : null;
						ret.DebugSettingsOverride = OverrideDebug ? (ret.DebugSettingsOverride ?? updater.CloneSettingsRelatedObject<DebugSubsystemSettingsBase>(baseSettings.Debug)) : null;
						return ret;
					}
				}

				public OverrideManager(VisualGDBProjectSettings2 settings)
				{
					_BaseSettings = settings;
					// Keyed by configuration name, with a null name stored under "". ToDictionary
					// throws if two configurations share a name.
					_Wrappers = settings.Configurations.EnsureNotNull().ToDictionary(c => c.Name ?? "", c => new ConfigurationWrapper(c));
				}

				/// <summary>
				/// A null or unknown preset name reads as not overriding.
				/// </summary>
				public bool IsOverridingConfigurationFor(string presetName, ConfigurationSection type)
				{
					if (presetName == null)
						return false;

					var wrapper = _Wrappers.GetOrDefault(presetName);
					if (wrapper == null)
						return false;

					switch (type)
					{
						case ConfigurationSection.Project:
							return wrapper.OverrideProject;
						case ConfigurationSection.Build:
							return wrapper.OverrideBuild;
						case ConfigurationSection.Debug:
							return wrapper.OverrideDebug;
						default:
							return false;
					}
				}

				/// <summary>
				/// Moves the wrapper so overrides follow the renamed preset. An entry already
				/// stored under newName is replaced.
				/// </summary>
				public void OnPresetRenamed(string oldName, string newName)
				{
					if (oldName == null || newName == null)
						return;

					var wrapper = _Wrappers.GetOrDefault(oldName);
					if (wrapper == null)
						return;
					_Wrappers.Remove(oldName);
					_Wrappers[newName] = wrapper;
				}

				public void SetOverrideFlag(string presetName, ConfigurationSection type, bool isOverriding)
				{
					if (presetName == null)
						return;

					// The first flag set on an unknown preset adds a wrapper with no original, so
					// its export starts from a new VisualGDBConfiguration.
					var wrapper = _Wrappers.GetOrInsert(presetName, s => new ConfigurationWrapper(null));

					if (type == ConfigurationSection.Project)
						wrapper.OverrideProject = isOverriding;
					if (type == ConfigurationSection.Build)
						wrapper.OverrideBuild = isOverriding;
					if (type == ConfigurationSection.Debug)
						wrapper.OverrideDebug = isOverriding;
				}
				/// <summary>
				/// Sorts by preset name so the output order does not depend on the order of the
				/// dictionary.
				/// </summary>
				internal List<VisualGDBConfiguration> ComputeConfigurationObjects()
				{
					var ret = new List<VisualGDBConfiguration>();
					foreach (var kv in _Wrappers.OrderBy(kv => kv.Key))
					{
						var list = kv.Value.ExportConfiguration(_BaseSettings, _SettingsUpdater, kv.Key);
						if (list != null)
							ret.Add(list);
					}
					return ret;
				}

				private VisualGDBProjectSettings2 _BaseSettings;
				Dictionary<string, ConfigurationWrapper> _Wrappers;
				private SettingsUpdaterBase _SettingsUpdater = new SettingsUpdaterBase();
			}



			OverrideManager _OverrideManager;
			readonly CMakeProject _Project;
			private readonly IToolchainProvider2 _FSAccessor;
			private readonly PathSegments _OptionalProjectContext;

			/// <summary>
			/// Holds a validated model until Apply is called. Apply writes files exactly as
			/// CompleteOrThrow does, then passes the override configurations to the project, a step
			/// that is skipped when there is no project.
			/// </summary>
			class ValidatedSetup : IConfigApplier
			{
				private ModelImpl _Model;

				public ValidatedSetup(ModelImpl model)
				{
					_Model = model;
				}

				public void Apply()
				{
					foreach (var file in _Model.Presets.DirtyFiles.ToArray())
					{
						if (file.CreatePending)
						{
							if (_Model._FSAccessor == null)
								File.WriteAllText(file.FullPath, "");
							else
								throw new NotImplementedException("Missing " + file.FullPath);
						}
						var newLines = file.BuildNewLines();
						while (true)
						{
							try
							{
								var accessor = AppHost.ActionRunner.ActiveSession.Open(file.FullPath, -1, -1, CsvOpenMode.Edit);
								accessor.ReplaceText(0, accessor.GetFileContents().Length, newLines);
								accessor.UpdateFileOnDisk();
								break;
							}
							catch (Exception ex)
							{
								if (Dialogs2.ShowError("{0}", ex, CommonMessageBoxButtons.RetryCancel) != CommonDialogResult.Retry)
									throw new OperationCanceledException();
							}
						}
					}
					_Model._Project?.ApplySolutionChanges(_Model._OverrideManager.ComputeConfigurationObjects());

				}
			}

			/// <summary>
			/// Commits pending preset edits now, but defers all disk writes to the returned
			/// applier.
			/// </summary>
			public IConfigApplier Validate()
			{
				Presets.TriggerFinalCommit();
				return new ValidatedSetup(this);
			}
		}


		/// <summary>
		/// Returns null with changed set to false when the dialog is cancelled. Otherwise it
		/// returns the override configurations and whether any file was rewritten.
		/// </summary>
		public static List<VisualGDBConfiguration> Run(CMakePresetCollection presets, IToolchainProvider2 fsAccessor, PathSegments optionalProjectContext, CMakeProject project, out bool changed)
		{
			var model = new ModelImpl(presets, fsAccessor, optionalProjectContext, project, false);

			var result = AppHost.GUIService.ShowModelBasedWindow<Result>(model);
			if (!result.IsValid)
			{
				changed = false;
				return null;
			}

			changed = result.Changed;
			return result.Configurations;
		}

		/// <summary>
		/// The only path that builds the model in consolidated mode, and it does not show a window.
		/// </summary>
		internal static IConfigurationEditor CreateConfigurationEditor(CMakePresetCollection presets, IToolchainProvider2 fsAccessor, PathSegments optionalProjectContext, CMakeProject project)
		{
			return new ModelImpl(presets, fsAccessor, optionalProjectContext, project, true);
		}
	}
}

using System;
using System.Collections.Generic;
using System.Windows;
using BSPEngine;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Project;

namespace VisualGDB.GUI.Portable.PropertyPages.Embedded
{
	/// <summary>
	/// The device of an embedded project with the values of its configurable properties (the
	/// profile's MCUProperties, exported as the pending EmbeddedFrameworkChanges.MCUConfiguration
	/// that the configuration resolves its device with until the changes are applied), the main
	/// source directory and whether the build gets the device's and BSP's variables
	/// (EmbeddedProjectSubsystemSettings).
	/// </summary>
	internal partial class EmbeddedProjectPropertyPage
	{
		public ModelImpl Model { get; }

		public EmbeddedProjectPropertyPage(ModelImpl model)
		{
			Model = model;
			InitializeComponent();
		}

		void editor_PropertyChanged(VisualGDB.GUI.Portable.Embedded.PropertyListEditor sender, PropertyEntry entry, string newValue)
		{
			Model.OnDevicePropertyChanged();
		}

		public class ModelImpl : ObservableBase, IComponentHost2
		{
			readonly EmbeddedProjectPropertyPage _Page;
			EmbeddedFrameworkTool _Tool;
			string _DeviceDescription, _MainSourceDirectory;
			bool _ExportAdvancedBuildVariables, _DeviceValuesChanged;

			public ModelImpl()
			{
				_Page = new EmbeddedProjectPropertyPage(this);
			}

			public PropertyPageAutoSizeMode AutoSizeMode => PropertyPageAutoSizeMode.DockOnTopAndPlaceInsideScrollViewer;
			public UIElement WPFControl => _Page;
			public event SettingsChangedHandler SettingsChanged;

			public string DeviceDescription
			{
				get { return _DeviceDescription; }
				private set { _DeviceDescription = value; OnPropertyChanged(nameof(DeviceDescription)); }
			}

			public string MainSourceDirectory
			{
				get { return _MainSourceDirectory; }
				set { if (_MainSourceDirectory == value) return; _MainSourceDirectory = value; OnPropertyChanged(nameof(MainSourceDirectory)); FireSettingsChanged(); }
			}

			public bool ExportAdvancedBuildVariables
			{
				get { return _ExportAdvancedBuildVariables; }
				set { if (_ExportAdvancedBuildVariables == value) return; _ExportAdvancedBuildVariables = value; OnPropertyChanged(nameof(ExportAdvancedBuildVariables)); FireSettingsChanged(); }
			}

			internal void OnDevicePropertyChanged()
			{
				_DeviceValuesChanged = true;
				FireSettingsChanged();
			}

			public void ExportSettings(object settingsObject, BuildEventArgs ectx)
			{
				var settings = settingsObject.CastToReferenceType<EmbeddedProjectSubsystemSettings>();
				settings.MainSourceDirectory = string.IsNullOrEmpty(_MainSourceDirectory) ? null : _MainSourceDirectory;
				settings.ExportAdvancedBuildVariables = _ExportAdvancedBuildVariables;

				// Only values the user changed become pending.
				if (_DeviceValuesChanged && _Page.editor.PropertyList != null)
				{
					ectx.GetPendingChangesObject<EmbeddedFrameworkChanges>().MCUConfiguration = PropertyDictionary.MakePropertyDictionary(_Page.editor.Dictionary);
					// The device's values change its flags and memories.
					ectx.InvalidateToolchainDependentSettings();
				}
			}

			/// <summary>
			/// The device's values are those the configuration builds with (the pending ones, else the
			/// profile's) over the device's defaults.
			/// </summary>
			public void ImportSettings(object settingsObject, object pendingChanges)
			{
				var settings = settingsObject.CastToReferenceType<EmbeddedProjectSubsystemSettings>();
				_MainSourceDirectory = settings.MainSourceDirectory;
				_ExportAdvancedBuildVariables = settings.ExportAdvancedBuildVariables;
				OnPropertyChanged(nameof(MainSourceDirectory));
				OnPropertyChanged(nameof(ExportAdvancedBuildVariables));

				var mcu = _Tool?.ConfiguredMCU;
				DeviceDescription = mcu == null ? "The device of the project is not known." : "Device: " + mcu.ExpandedMCU?.ID + (mcu.BSP?.BSP?.PackageDescription != null ? " (" + mcu.BSP.BSP.PackageDescription + ")" : "");
				var properties = mcu?.ExpandedMCU?.ConfigurableProperties;
				var values = properties?.GetDefaultPropertyValues() ?? new Dictionary<string, string>();
				foreach (var kv in _Tool?.MCUConfiguration ?? new Dictionary<string, string>())
					values[kv.Key] = kv.Value;
				_Page.editor.PropertyList = properties;
				_Page.editor.Dictionary = values;
				_DeviceValuesChanged = false;
			}

			/// <summary>
			/// False for a configuration whose project subsystem is not an embedded one.
			/// </summary>
			public bool TryUpdateProjectContext(ProjectConfiguration newProjectContext, RouteEntry ctx2)
			{
				var tool = newProjectContext.BuildSubsystem as EmbeddedFrameworkTool;
				if (tool == null)
					return false;
				_Tool = tool;
				return true;
			}

			void FireSettingsChanged()
			{
				SettingsChanged?.Invoke(_Page, EventArgs.Empty);
			}
		}

		internal class Stub : SettingsCaster.PropertyPageFactoryBase, IPropertyPageDescriptor
		{
			public int SortOrder => 1048584;
			public ProjectPropertyPageIcon Icon => ProjectPropertyPageIcon.ChipRam;
			public string Title => "Embedded Project";

			public IComponentHost2 CreatePropertyPage(ProjectConfiguration newProjectContext, RouteEntry ctx2)
			{
				var page = new ModelImpl();
				page.TryUpdateProjectContext(newProjectContext, ctx2);
				return page;
			}
		}
	}
}

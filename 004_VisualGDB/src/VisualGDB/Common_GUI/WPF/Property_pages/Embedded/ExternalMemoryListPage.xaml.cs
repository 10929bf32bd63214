/*
 * Edits three EmbeddedProjectSubsystemSettings values through a ModelImpl bound to the WPF page.
 * ImportSettings copies the settings into fields and refreshes the bindings. Each setter that
 * changes a value raises PropertyChanged and SettingsChanged, and ExportSettings writes the fields
 * back, turning empty text into null. Stub creates a new model and page for each request.
 */
using System;
using System.Windows;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Project;

namespace VisualGDB.Common_GUI.WPF.Property_pages.Embedded
{
	/// <summary>
	/// Where an embedded project's memory list comes from (BspContext.GetMemoryMap): a memory list
	/// file of the project (EmbeddedProjectSubsystemSettings.MemoryMapOverride), else the linker
	/// script or the device definition (MemoryListSource), with the directories where the linker
	/// script's included files are found (LinkerScriptIncludeSearchPath).
	/// </summary>
	partial class ExternalMemoryListPage
	{
		public ModelImpl Model { get; }

		public ExternalMemoryListPage(ModelImpl model)
		{
			Model = model;
			InitializeComponent();
		}

		public class ModelImpl : ObservableBase, IComponentHost2
		{
			readonly ExternalMemoryListPage _Page;
			/// <summary>
			/// True selects LinkerScript as the memory list source, and false selects
			/// DeviceDefinition.
			/// </summary>
			bool _UseLinkerScript;
			string _MemoryMapOverride, _LinkerScriptIncludeSearchPath;

			public ModelImpl()
			{
				_Page = new ExternalMemoryListPage(this);
			}

			public PropertyPageAutoSizeMode AutoSizeMode => PropertyPageAutoSizeMode.DockOnTopAndPlaceInsideScrollViewer;
			public UIElement WPFControl => _Page;
			public event SettingsChangedHandler SettingsChanged;

			public string MemoryMapOverride
			{
				get { return _MemoryMapOverride; }
				set { if (_MemoryMapOverride == value) return; _MemoryMapOverride = value; OnPropertyChanged(nameof(MemoryMapOverride)); FireSettingsChanged(); }
			}

			public bool UseLinkerScript
			{
				get { return _UseLinkerScript; }
				set { if (_UseLinkerScript == value) return; _UseLinkerScript = value; OnPropertyChanged(nameof(UseLinkerScript)); FireSettingsChanged(); }
			}

			public string LinkerScriptIncludeSearchPath
			{
				get { return _LinkerScriptIncludeSearchPath; }
				set { if (_LinkerScriptIncludeSearchPath == value) return; _LinkerScriptIncludeSearchPath = value; OnPropertyChanged(nameof(LinkerScriptIncludeSearchPath)); FireSettingsChanged(); }
			}

			public void ExportSettings(object settingsObject, BuildEventArgs ectx)
			{
				var settings = settingsObject.CastToReferenceType<EmbeddedProjectSubsystemSettings>();
				// An emptied text box exports as null, so it removes the override rather than
				// storing an empty path.
				settings.MemoryMapOverride = string.IsNullOrEmpty(_MemoryMapOverride) ? null : _MemoryMapOverride;
				// Only LinkerScript is kept when the settings are written back; any other imported
				// source is shown as false and exported as DeviceDefinition.
				settings.MemoryListSource = _UseLinkerScript ? EmbeddedMemoryListSource.LinkerScript : EmbeddedMemoryListSource.DeviceDefinition;
				settings.LinkerScriptIncludeSearchPath = string.IsNullOrEmpty(_LinkerScriptIncludeSearchPath) ? null : _LinkerScriptIncludeSearchPath;
			}

			public void ImportSettings(object settingsObject, object pendingChanges)
			{
				var settings = settingsObject.CastToReferenceType<EmbeddedProjectSubsystemSettings>();
				_MemoryMapOverride = settings.MemoryMapOverride;
				// Any source other than LinkerScript shows as unchecked.
				_UseLinkerScript = settings.MemoryListSource == EmbeddedMemoryListSource.LinkerScript;
				_LinkerScriptIncludeSearchPath = settings.LinkerScriptIncludeSearchPath;
				// Fields are set without the setters, so loading raises no SettingsChanged; these
				// notifications refresh the bound controls.
				foreach (var name in new[] { nameof(MemoryMapOverride), nameof(UseLinkerScript), nameof(LinkerScriptIncludeSearchPath) })
					OnPropertyChanged(name);
			}

			public bool TryUpdateProjectContext(ProjectConfiguration newProjectContext, RouteEntry ctx2)
			{
				// Returns true without reading the new configuration, because the page keeps no
				// per-configuration state.
				return true;
			}

			void FireSettingsChanged()
			{
				SettingsChanged?.Invoke(_Page, EventArgs.Empty);
			}
		}

		internal class Stub : SettingsCaster.PropertyPageFactoryBase, IPropertyPageDescriptor
		{
			public int SortOrder => 1048590;
			public ProjectPropertyPageIcon Icon => ProjectPropertyPageIcon.ChipRam;
			public string Title => "Memory List";

			public IComponentHost2 CreatePropertyPage(ProjectConfiguration newProjectContext, RouteEntry ctx2)
			{
				// A new model per call, each with its own page.
				return new ModelImpl();
			}
		}
	}
}

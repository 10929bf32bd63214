using System;
using System.Windows;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Project;

namespace VisualGDB.GUI.Portable.PropertyPages.Embedded
{
	/// <summary>
	/// The configuration files that the frameworks of an embedded project generate: whether a file
	/// whose settings all keep their default values is left out entirely
	/// (EmbeddedProjectSubsystemSettings.ExcludeEntireFilesWithDefaultConfiguration, which
	/// ProjectConfiguration and the frameworks page read).
	/// </summary>
	partial class EmbeddedConfigurationFilesPage
	{
		public ModelImpl Model { get; }

		public EmbeddedConfigurationFilesPage(ModelImpl model)
		{
			Model = model;
			InitializeComponent();
		}

		public class ModelImpl : ObservableBase, IComponentHost2
		{
			readonly EmbeddedConfigurationFilesPage _Page;
			bool _ExcludeEntireFilesWithDefaultConfiguration;

			public ModelImpl()
			{
				_Page = new EmbeddedConfigurationFilesPage(this);
			}

			public PropertyPageAutoSizeMode AutoSizeMode => PropertyPageAutoSizeMode.DockOnTopAndPlaceInsideScrollViewer;
			public UIElement WPFControl => _Page;
			public event SettingsChangedHandler SettingsChanged;

			public bool ExcludeEntireFilesWithDefaultConfiguration
			{
				get { return _ExcludeEntireFilesWithDefaultConfiguration; }
				set { if (_ExcludeEntireFilesWithDefaultConfiguration == value) return; _ExcludeEntireFilesWithDefaultConfiguration = value; OnPropertyChanged(nameof(ExcludeEntireFilesWithDefaultConfiguration)); SettingsChanged?.Invoke(_Page, EventArgs.Empty); }
			}

			public void ExportSettings(object settingsObject, BuildEventArgs ectx)
			{
				settingsObject.CastToReferenceType<EmbeddedProjectSubsystemSettings>().ExcludeEntireFilesWithDefaultConfiguration = _ExcludeEntireFilesWithDefaultConfiguration;
			}

			public void ImportSettings(object settingsObject, object pendingChanges)
			{
				_ExcludeEntireFilesWithDefaultConfiguration = settingsObject.CastToReferenceType<EmbeddedProjectSubsystemSettings>().ExcludeEntireFilesWithDefaultConfiguration;
				OnPropertyChanged(nameof(ExcludeEntireFilesWithDefaultConfiguration));
			}

			public bool TryUpdateProjectContext(ProjectConfiguration newProjectContext, RouteEntry ctx2)
			{
				return true;
			}
		}

		internal class Stub : SettingsCaster.PropertyPageFactoryBase, IPropertyPageDescriptor
		{
			public int SortOrder => 1048588;
			public ProjectPropertyPageIcon Icon => ProjectPropertyPageIcon.ConfigFile;
			public string Title => "Configuration Files";

			public IComponentHost2 CreatePropertyPage(ProjectConfiguration newProjectContext, RouteEntry ctx2)
			{
				return new ModelImpl();
			}
		}
	}
}

using System;
using System.Windows;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Debugging;

namespace VisualGDB.GUI.Portable.PropertyPages.Embedded
{
	/// <summary>
	/// The RTOS thread plug-in and the FLASH patcher of an embedded debug session
	/// (EmbeddedDebugSubsystemSettings.EmbeddedThreadPlugin/AutoDetectRTOS, FLASHPatcher).
	/// </summary>
	partial class EmbeddedDebugPropertyPage2
	{
		public ControllerImpl Controller { get; }

		public EmbeddedDebugPropertyPage2()
		{
			Controller = new ControllerImpl(this);
			InitializeComponent();
		}

		public class ControllerImpl : ObservableBase, IComponentHost2
		{
			readonly EmbeddedDebugPropertyPage2 _Page;
			string _ThreadPlugin, _FLASHPatcherID;

			public ControllerImpl(EmbeddedDebugPropertyPage2 page)
			{
				_Page = page;
			}

			public UIElement WPFControl => _Page;
			public PropertyPageAutoSizeMode AutoSizeMode => PropertyPageAutoSizeMode.DockOnTopAndPlaceInsideScrollViewer;
			public event SettingsChangedHandler SettingsChanged;

			public string ThreadPlugin
			{
				get { return _ThreadPlugin; }
				set { if (_ThreadPlugin == value) return; _ThreadPlugin = value; OnPropertyChanged(nameof(ThreadPlugin)); SettingsChanged?.Invoke(_Page, EventArgs.Empty); }
			}

			public string FLASHPatcherID
			{
				get { return _FLASHPatcherID; }
				set { if (_FLASHPatcherID == value) return; _FLASHPatcherID = value; OnPropertyChanged(nameof(FLASHPatcherID)); SettingsChanged?.Invoke(_Page, EventArgs.Empty); }
			}

			public void ExportSettings(object settingsObject, BuildEventArgs ectx)
			{
				var settings = settingsObject.CastToReferenceType<EmbeddedDebugSubsystemSettings>();
				settings.EmbeddedThreadPlugin = string.IsNullOrEmpty(_ThreadPlugin) ? null : _ThreadPlugin;
				settings.AutoDetectRTOS = string.IsNullOrEmpty(_ThreadPlugin);
				if (string.IsNullOrEmpty(_FLASHPatcherID))
					settings.FLASHPatcher = null;
				else if (settings.FLASHPatcher?.ID != _FLASHPatcherID)
					settings.FLASHPatcher = new FLASHPatcherSettings { ID = _FLASHPatcherID };
			}

			public void ImportSettings(object settingsObject, object pendingChanges)
			{
				var settings = settingsObject.CastToReferenceType<EmbeddedDebugSubsystemSettings>();
				_ThreadPlugin = settings.EmbeddedThreadPlugin;
				_FLASHPatcherID = settings.FLASHPatcher?.ID;
				OnPropertyChanged(nameof(ThreadPlugin));
				OnPropertyChanged(nameof(FLASHPatcherID));
			}

			public bool TryUpdateProjectContext(ProjectConfiguration newProjectContext, RouteEntry ctx2)
			{
				return true;
			}
		}

		internal class Stub : SettingsCaster.PropertyPageFactoryBase, IPropertyPageDescriptor
		{
			public int SortOrder => 3145729;
			public ProjectPropertyPageIcon Icon => ProjectPropertyPageIcon.DebugSettings;
			public string Title => "Advanced debug settings";

			public IComponentHost2 CreatePropertyPage(ProjectConfiguration newProjectContext, RouteEntry ctx2)
			{
				return new EmbeddedDebugPropertyPage2().Controller;
			}
		}
	}
}

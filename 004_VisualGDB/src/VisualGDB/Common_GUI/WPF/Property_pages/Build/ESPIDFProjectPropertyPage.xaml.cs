/*
 * Binds the ESP-IDF extension settings of a CMake configuration to a WPF page through a view
 * model. The model creates its own page and passes itself to the page's constructor, and the page
 * reaches the data through Model. ImportSettings copies the extension's values into the model's
 * fields and raises property-change notifications so the bound controls refresh. Each user edit
 * goes through a setter that raises both a property-change notification and SettingsChanged.
 * ExportSettings writes the fields back into the extension, and Stub creates a fresh model for
 * each page request.
 */
using System;
using System.Windows;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.CMake;

namespace VisualGDB.Common_GUI.WPF.Property_pages.Build
{
	/// <summary>
	/// The ESP-IDF settings of a CMake project's configuration (its ESPIDFSettings): the chip the
	/// build targets, the device, the port and baud rate that program it, the main component, and
	/// whether ccache and the raw terminal are used. The checkout is chosen where the project is
	/// made.
	/// </summary>
	partial class ESPIDFProjectPropertyPage
	{
		public ModelImpl Model { get; }

		public ESPIDFProjectPropertyPage(ModelImpl model)
		{
			// Model is assigned before InitializeComponent so it is already set while the page's
			// markup is loaded.
			Model = model;
			InitializeComponent();
		}

		public class ModelImpl : ObservableBase, IComponentHost2
		{
			readonly ESPIDFProjectPropertyPage _Page;
			/// <summary>
			/// These hold the values shown on the page. After an import that finds no extension the
			/// texts are null, and empty texts typed by the user stay "" until ExportSettings turns
			/// them into null.
			/// </summary>
			string _IDFTarget, _DeviceID, _COMPort, _BaudRate, _MainComponentName;
			bool _UseCCache, _UseRawTerminalForFLASHProgramming;

			public ModelImpl()
			{
				_Page = new ESPIDFProjectPropertyPage(this);
			}

			public PropertyPageAutoSizeMode AutoSizeMode => PropertyPageAutoSizeMode.DockOnTopAndPlaceInsideScrollViewer;
			public UIElement WPFControl => _Page;
			public event SettingsChangedHandler SettingsChanged;

			public string IDFTarget
			{
				get { return _IDFTarget; }
				// The equality check keeps an unchanged value, such as a binding writing back the
				// same text, from raising SettingsChanged.
				set { if (_IDFTarget == value) return; _IDFTarget = value; Changed(nameof(IDFTarget)); }
			}

			public string DeviceID
			{
				get { return _DeviceID; }
				set { if (_DeviceID == value) return; _DeviceID = value; Changed(nameof(DeviceID)); }
			}

			public string COMPort
			{
				get { return _COMPort; }
				set { if (_COMPort == value) return; _COMPort = value; Changed(nameof(COMPort)); }
			}

			public string BaudRate
			{
				get { return _BaudRate; }
				set { if (_BaudRate == value) return; _BaudRate = value; Changed(nameof(BaudRate)); }
			}

			public string MainComponentName
			{
				get { return _MainComponentName; }
				set { if (_MainComponentName == value) return; _MainComponentName = value; Changed(nameof(MainComponentName)); }
			}

			public bool UseCCache
			{
				get { return _UseCCache; }
				set { if (_UseCCache == value) return; _UseCCache = value; Changed(nameof(UseCCache)); }
			}

			public bool UseRawTerminalForFLASHProgramming
			{
				get { return _UseRawTerminalForFLASHProgramming; }
				set { if (_UseRawTerminalForFLASHProgramming == value) return; _UseRawTerminalForFLASHProgramming = value; Changed(nameof(UseRawTerminalForFLASHProgramming)); }
			}

			/// <summary>
			/// Empty texts are stored as null; the checkout, the unit tests and the other settings of
			/// the extension stay as they are.
			/// </summary>
			public void ExportSettings(object settingsObject, BuildEventArgs ectx)
			{
				var settings = settingsObject.CastToReferenceType<CMakeBuildSubsystemSettings>();
				// If the configuration has no project-mode settings or no ESP-IDF extension,
				// nothing is written and the page's values are dropped; the extension is never
				// created here.
				var idf = settings.ProjectModeSettings?.ESPIDFExtension;
				if (idf == null)
					return;
				idf.IDFTarget = NullIfEmpty(_IDFTarget);
				idf.DeviceID = NullIfEmpty(_DeviceID);
				idf.COMPort = NullIfEmpty(_COMPort);
				idf.BaudRate = NullIfEmpty(_BaudRate);
				idf.MainComponentName = NullIfEmpty(_MainComponentName);
				idf.UseCCache = _UseCCache;
				idf.UseRawTerminalForFLASHProgramming = _UseRawTerminalForFLASHProgramming;
			}

			public void ImportSettings(object settingsObject, object pendingChanges)
			{
				var settings = settingsObject.CastToReferenceType<CMakeBuildSubsystemSettings>();
				var idf = settings.ProjectModeSettings?.ESPIDFExtension;
				// The fields are set directly instead of through the setters, so loading raises no
				// SettingsChanged. With no extension, the texts become null and both flags false.
				_IDFTarget = idf?.IDFTarget;
				_DeviceID = idf?.DeviceID;
				_COMPort = idf?.COMPort;
				_BaudRate = idf?.BaudRate;
				_MainComponentName = idf?.MainComponentName;
				_UseCCache = idf?.UseCCache ?? false;
				_UseRawTerminalForFLASHProgramming = idf?.UseRawTerminalForFLASHProgramming ?? false;
				// One notification per property, so each bound control rereads its value.
				foreach (var name in new[] { nameof(IDFTarget), nameof(DeviceID), nameof(COMPort), nameof(BaudRate), nameof(MainComponentName), nameof(UseCCache), nameof(UseRawTerminalForFLASHProgramming) })
					OnPropertyChanged(name);
			}

			public bool TryUpdateProjectContext(ProjectConfiguration newProjectContext, RouteEntry ctx2)
			{
				// Always accepts the new configuration and keeps nothing from it.
				return true;
			}

			static string NullIfEmpty(string text) => string.IsNullOrEmpty(text) ? null : text;

			void Changed(string propertyName)
			{
				OnPropertyChanged(propertyName);
				// The page, not the model, is passed as the sender.
				SettingsChanged?.Invoke(_Page, EventArgs.Empty);
			}
		}

		internal class Stub : SettingsCaster.PropertyPageFactoryBase, IPropertyPageDescriptor
		{
			public int SortOrder => 1048577;
			public ProjectPropertyPageIcon Icon => ProjectPropertyPageIcon.Espressif;
			public string Title => "ESP-IDF Project";

			public IComponentHost2 CreatePropertyPage(ProjectConfiguration newProjectContext, RouteEntry ctx2)
			{
				// Each page request builds a new model and page; the configuration and route are
				// not used.
				return new ModelImpl();
			}
		}
	}
}

/*
 * Edits the board, platform, Wi-Fi network and Debug optimization of a CMake configuration's
 * PicoSDKSettingsExtension. ImportSettings copies the extension's values into the fields without
 * raising SettingsChanged. Each setter then goes through Changed, which updates the binding and
 * tells the host the page has changes. ExportSettings writes the fields back into the same
 * extension. With no extension, import shows empty values with UnoptimizeDebugBuilds checked, and
 * export writes nothing.
 */
using System;
using System.Windows;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Integration.RaspberryPi.Subsystems;

namespace VisualGDB.Integration.RaspberryPi.GUI.RaspberryPi.PropertyPages
{
	/// <summary>
	/// The Pico SDK settings of a CMake project's configuration (its PicoSDKSettingsExtension, that
	/// PicoSDKSubsystem.AddCMakeSettings passes to CMake): the board, the platform, the Wi-Fi
	/// network of the wireless boards, and whether Debug builds are left unoptimized. The SDK and
	/// the frameworks are chosen where the project is made and on the frameworks page.
	/// </summary>
	partial class PicoSDKProjectPropertyPage
	{
		public ModelImpl Model { get; }

		public PicoSDKProjectPropertyPage(ModelImpl model)
		{
			Model = model;
			InitializeComponent();
		}

		public class ModelImpl : ObservableBase, IComponentHost2
		{
			readonly PicoSDKProjectPropertyPage _Page;
			/// <summary>
			/// The values as typed; an empty text stays empty here until ExportSettings turns it
			/// into null.
			/// </summary>
			string _Board, _PicoPlatform, _SSID, _Password;
			bool _UnoptimizeDebugBuilds;

			public ModelImpl()
			{
				_Page = new PicoSDKProjectPropertyPage(this);
			}

			public PropertyPageAutoSizeMode AutoSizeMode => PropertyPageAutoSizeMode.DockOnTopAndPlaceInsideScrollViewer;
			public UIElement WPFControl => _Page;
			public event SettingsChangedHandler SettingsChanged;

			public string Board
			{
				get { return _Board; }
				// Returning on an equal value keeps a binding that writes back the same text from
				// raising SettingsChanged.
				set { if (_Board == value) return; _Board = value; Changed(nameof(Board)); }
			}

			public string PicoPlatform
			{
				get { return _PicoPlatform; }
				set { if (_PicoPlatform == value) return; _PicoPlatform = value; Changed(nameof(PicoPlatform)); }
			}

			public string SSID
			{
				get { return _SSID; }
				set { if (_SSID == value) return; _SSID = value; Changed(nameof(SSID)); }
			}

			public string Password
			{
				get { return _Password; }
				set { if (_Password == value) return; _Password = value; Changed(nameof(Password)); }
			}

			public bool UnoptimizeDebugBuilds
			{
				get { return _UnoptimizeDebugBuilds; }
				set { if (_UnoptimizeDebugBuilds == value) return; _UnoptimizeDebugBuilds = value; Changed(nameof(UnoptimizeDebugBuilds)); }
			}

			/// <summary>
			/// Empty texts are stored as null; the SDK and the referenced frameworks stay as they are.
			/// </summary>
			public void ExportSettings(object settingsObject, BuildEventArgs ectx)
			{
				var settings = settingsObject.CastToReferenceType<CMakeBuildSubsystemSettings>();
				var pico = settings.ProjectModeSettings?.Extension as PicoSDKSettingsExtension;
				// A configuration without a Pico extension leaves the settings as they are.
				if (pico == null)
					return;
				pico.Configuration.Board = NullIfEmpty(_Board);
				pico.Configuration.SSID = NullIfEmpty(_SSID);
				pico.Configuration.Password = NullIfEmpty(_Password);
				pico.PicoPlatform = NullIfEmpty(_PicoPlatform);
				pico.UnoptimizeDebugBuilds = _UnoptimizeDebugBuilds;
			}

			public void ImportSettings(object settingsObject, object pendingChanges)
			{
				var settings = settingsObject.CastToReferenceType<CMakeBuildSubsystemSettings>();
				var pico = settings.ProjectModeSettings?.Extension as PicoSDKSettingsExtension;
				// The fields are set directly, not through the setters, so loading values does not
				// raise SettingsChanged; the loop below refreshes the bindings.
				_Board = pico?.Configuration.Board;
				_SSID = pico?.Configuration.SSID;
				_Password = pico?.Configuration.Password;
				_PicoPlatform = pico?.PicoPlatform;
				// Without an extension, UnoptimizeDebugBuilds is shown as true.
				_UnoptimizeDebugBuilds = pico?.UnoptimizeDebugBuilds ?? true;
				foreach (var name in new[] { nameof(Board), nameof(PicoPlatform), nameof(SSID), nameof(Password), nameof(UnoptimizeDebugBuilds) })
					OnPropertyChanged(name);
			}

			public bool TryUpdateProjectContext(ProjectConfiguration newProjectContext, RouteEntry ctx2)
			{
				// The page keeps every configuration, since nothing here depends on the context.
				return true;
			}

			/// <summary>
			/// "" becomes null, while " " is kept, because string.IsNullOrEmpty does not treat
			/// whitespace as empty.
			/// </summary>
			static string NullIfEmpty(string text) => string.IsNullOrEmpty(text) ? null : text;

			void Changed(string propertyName)
			{
				OnPropertyChanged(propertyName);
				// The event's sender is the page control, not the model.
				SettingsChanged?.Invoke(_Page, EventArgs.Empty);
			}
		}

		internal class Stub : SettingsCaster.PropertyPageFactoryBase, IPropertyPageDescriptor
		{
			public int SortOrder => 1048577;
			public ProjectPropertyPageIcon Icon => ProjectPropertyPageIcon.RaspberryPi;
			public string Title => "Pico SDK Project";

			public IComponentHost2 CreatePropertyPage(ProjectConfiguration newProjectContext, RouteEntry ctx2)
			{
				return new ModelImpl();
			}
		}
	}
}

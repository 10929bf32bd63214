using System;
using System.Windows;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.CMake;

namespace VisualGDB.Common_GUI.WPF.Property_pages.Build
{
	/// <summary>
	/// The Android settings of a CMake project's configuration (its AndroidSettings): where the app
	/// and its CMakeLists.txt are under the source directory, where the output goes, and the
	/// platform passed to the NDK's toolchain file.
	/// </summary>
	partial class AndroidPropertyPage
	{
		public ModelImpl Model { get; }

		public AndroidPropertyPage(ModelImpl model)
		{
			Model = model;
			InitializeComponent();
		}

		public class ModelImpl : ObservableBase, IComponentHost2
		{
			readonly AndroidPropertyPage _Page;
			string _AppSubdirectory, _CMakeListsSubdirectory, _OutputSubdirectory, _AndroidPlatform;

			public ModelImpl()
			{
				_Page = new AndroidPropertyPage(this);
			}

			public PropertyPageAutoSizeMode AutoSizeMode => PropertyPageAutoSizeMode.DockOnTopAndPlaceInsideScrollViewer;
			public UIElement WPFControl => _Page;
			public event SettingsChangedHandler SettingsChanged;

			public string AppSubdirectory
			{
				get { return _AppSubdirectory; }
				set { if (_AppSubdirectory == value) return; _AppSubdirectory = value; Changed(nameof(AppSubdirectory)); }
			}

			public string CMakeListsSubdirectory
			{
				get { return _CMakeListsSubdirectory; }
				set { if (_CMakeListsSubdirectory == value) return; _CMakeListsSubdirectory = value; Changed(nameof(CMakeListsSubdirectory)); }
			}

			public string OutputSubdirectory
			{
				get { return _OutputSubdirectory; }
				set { if (_OutputSubdirectory == value) return; _OutputSubdirectory = value; Changed(nameof(OutputSubdirectory)); }
			}

			public string AndroidPlatform
			{
				get { return _AndroidPlatform; }
				set { if (_AndroidPlatform == value) return; _AndroidPlatform = value; Changed(nameof(AndroidPlatform)); }
			}

			/// <summary>
			/// Empty texts are stored as null.
			/// </summary>
			public void ExportSettings(object settingsObject, BuildEventArgs ectx)
			{
				var settings = settingsObject.CastToReferenceType<CMakeBuildSubsystemSettings>();
				var android = settings.ProjectModeSettings?.AndroidExtension;
				if (android == null)
					return;
				android.AppSubdirectory = NullIfEmpty(_AppSubdirectory);
				android.CMakeListsSubdirectory = NullIfEmpty(_CMakeListsSubdirectory);
				android.OutputSubdirectory = NullIfEmpty(_OutputSubdirectory);
				android.AndroidPlatform = NullIfEmpty(_AndroidPlatform);
			}

			public void ImportSettings(object settingsObject, object pendingChanges)
			{
				var settings = settingsObject.CastToReferenceType<CMakeBuildSubsystemSettings>();
				var android = settings.ProjectModeSettings?.AndroidExtension;
				_AppSubdirectory = android?.AppSubdirectory;
				_CMakeListsSubdirectory = android?.CMakeListsSubdirectory;
				_OutputSubdirectory = android?.OutputSubdirectory;
				_AndroidPlatform = android?.AndroidPlatform;
				foreach (var name in new[] { nameof(AppSubdirectory), nameof(CMakeListsSubdirectory), nameof(OutputSubdirectory), nameof(AndroidPlatform) })
					OnPropertyChanged(name);
			}

			public bool TryUpdateProjectContext(ProjectConfiguration newProjectContext, RouteEntry ctx2)
			{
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
			public int SortOrder => 2097154;
			public ProjectPropertyPageIcon Icon => ProjectPropertyPageIcon.Android;
			public string Title => "Android Settings";

			public IComponentHost2 CreatePropertyPage(ProjectConfiguration newProjectContext, RouteEntry ctx2)
			{
				return new ModelImpl();
			}
		}
	}
}

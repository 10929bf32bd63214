/*
 * Shows a handful of CMake build settings in a Windows Forms PropertyGrid hosted as a property
 * page. The grid edits an AdvancedSettings object in place. ImportSettings copies the
 * configuration's values into it and refreshes the grid, and each edit made in the grid raises
 * SettingsChanged. ExportSettings copies the values back, turning empty texts and empty lists into
 * null, and Stub creates a new page for each request.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.CMake;

namespace VisualGDB.Common_GUI.WPF.Property_pages.Build
{
	/// <summary>
	/// The less common CMake build settings of a configuration, in a property grid: the system
	/// CMake builds for, where CMake looks for packages and modules, the install prefixes on the
	/// build machine and for deployment, and whether new sources are written into CMakeLists.txt.
	/// </summary>
	internal class GridBasedPropertyPage : EditorControlBase, IComponentHost2
	{
		/// <summary>
		/// With PropertySort.Categorized, rows are grouped under the Category names given in
		/// AdvancedSettings, and the toolbar that would switch the sort order is hidden.
		/// </summary>
		readonly PropertyGrid _Grid = new PropertyGrid { Dock = DockStyle.Fill, ToolbarVisible = false, PropertySort = PropertySort.Categorized };
		readonly AdvancedSettings _Settings = new AdvancedSettings();

		public GridBasedPropertyPage()
		{
			// The page is docked on top of a scroll viewer, which gives it no height of its own.
			Height = 320;
			Controls.Add(_Grid);
			_Grid.SelectedObject = _Settings;
			// PropertyValueChanged fires only for edits made in the grid, so filling the values in
			// ImportSettings does not report a change.
			_Grid.PropertyValueChanged += (s, e) => SettingsChanged?.Invoke(this, EventArgs.Empty);
		}

		public PropertyPageAutoSizeMode AutoSizeMode => PropertyPageAutoSizeMode.DockOnTopAndPlaceInsideScrollViewer;

		public event SettingsChangedHandler SettingsChanged;

		/// <summary>
		/// The values that the grid shows; empty texts and lists are stored as null.
		/// </summary>
		public class AdvancedSettings
		{
			/// <summary>
			/// The PropertyGrid takes the row label from DisplayName, the group from Category and
			/// the help text from Description; the C# property names themselves are not shown.
			/// </summary>
			[Category("CMake"), DisplayName("CMAKE_SYSTEM_NAME"), Description("The system that CMake builds for (empty: Generic for an embedded toolchain, else the host's).")]
			public string CMakeSystemName { get; set; }

			[Category("CMake"), DisplayName("Extra package directories"), Description("Passed as CMAKE_PREFIX_PATH.")]
			public string[] ExtraPrefixDirectories { get; set; }

			[Category("CMake"), DisplayName("Extra module directories"), Description("Passed as CMAKE_MODULE_PATH.")]
			public string[] ExtraModuleDirectories { get; set; }

			[Category("Installation"), DisplayName("Install prefix on the build machine"), Description("CMAKE_INSTALL_PREFIX (CMAKE_STAGING_PREFIX over SSH).")]
			public string PrefixOnBuildMachine { get; set; }

			[Category("Installation"), DisplayName("Deployment prefix"), Description("CMAKE_INSTALL_PREFIX of a project built over SSH, whose files are staged first.")]
			public string OptionalDeploymentPrefix { get; set; }

			[Category("Sources"), DisplayName("Add new sources to CMakeLists.txt"), Description("Files added to the project are written into the main target's source list.")]
			public bool UpdateSourcesInCMakeFile { get; set; }
		}

		public void ImportSettings(object settingsObject, object pendingChanges)
		{
			var settings = settingsObject.CastToReferenceType<CMakeBuildSubsystemSettings>();
			// The arrays are assigned, not copied, so the grid and the imported settings hold the
			// same array instances until ExportSettings assigns them back.
			_Settings.CMakeSystemName = settings.CMakeSystemName;
			_Settings.ExtraPrefixDirectories = settings.ExtraPrefixDirectories;
			_Settings.ExtraModuleDirectories = settings.ExtraModuleDirectories;
			_Settings.PrefixOnBuildMachine = settings.PrefixOnBuildMachine;
			_Settings.OptionalDeploymentPrefix = settings.OptionalDeploymentPrefix;
			_Settings.UpdateSourcesInCMakeFile = settings.UpdateSourcesInCMakeFile;
			// The values were changed on the object behind the grid rather than through it, so
			// Refresh is needed for the grid to show them.
			_Grid.Refresh();
		}

		public void ExportSettings(object settingsObject, BuildEventArgs ectx)
		{
			var settings = settingsObject.CastToReferenceType<CMakeBuildSubsystemSettings>();
			settings.CMakeSystemName = NullIfEmpty(_Settings.CMakeSystemName);
			// An array of length zero is stored as null, so a list emptied in the grid leaves no
			// setting; a non-empty array is stored as it is.
			settings.ExtraPrefixDirectories = _Settings.ExtraPrefixDirectories?.Length > 0 ? _Settings.ExtraPrefixDirectories : null;
			settings.ExtraModuleDirectories = _Settings.ExtraModuleDirectories?.Length > 0 ? _Settings.ExtraModuleDirectories : null;
			settings.PrefixOnBuildMachine = NullIfEmpty(_Settings.PrefixOnBuildMachine);
			settings.OptionalDeploymentPrefix = NullIfEmpty(_Settings.OptionalDeploymentPrefix);
			// Copied as it is, since a bool has no empty state to turn into null.
			settings.UpdateSourcesInCMakeFile = _Settings.UpdateSourcesInCMakeFile;
		}

		public bool TryUpdateProjectContext(ProjectConfiguration newProjectContext, RouteEntry route)
		{
			// Accepts every new configuration and keeps nothing from it.
			return true;
		}

		static string NullIfEmpty(string text) => string.IsNullOrEmpty(text) ? null : text;

		internal class Stub : SettingsCaster.PropertyPageFactoryBase, IPropertyPageDescriptor
		{
			public int SortOrder => 2097155;
			public ProjectPropertyPageIcon Icon => ProjectPropertyPageIcon.Tree;
			public string Title => "Advanced CMake Settings";

			public IComponentHost2 CreatePropertyPage(ProjectConfiguration newProjectContext, RouteEntry ctx2)
			{
				// Each request gets a new page with its own grid and its own AdvancedSettings.
				return new GridBasedPropertyPage();
			}
		}
	}
}

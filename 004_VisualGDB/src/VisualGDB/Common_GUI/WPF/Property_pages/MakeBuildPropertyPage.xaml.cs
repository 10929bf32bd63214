/*
 * Edits MakeBuildSubsystemSettings through a ModelImpl whose four strings the WPF page binds to.
 * ImportSettings reads the Makefile path, the configuration name and the command template into the
 * fields. The setters raise PropertyChanged and SettingsChanged. ExportSettings writes the values
 * back, storing empty strings as null and creating or clearing the command template according to
 * the command and argument fields.
 */
using System;
using System.Windows;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.Make;
using ZalmeZa.Commands;

namespace VisualGDB.Common_GUI.WPF.Property_pages
{
	/// <summary>
	/// The make build settings of a configuration (MakeBuildSubsystemSettings): the Makefile, the
	/// configuration passed to it, and the make command that runs it.
	/// </summary>
	partial class MakeBuildPropertyPage
	{
		public ModelImpl Model { get; }

		public MakeBuildPropertyPage(ModelImpl model)
		{
			Model = model;
			InitializeComponent();
		}

		public class ModelImpl : ObservableBase, IComponentHost2
		{
			readonly MakeBuildPropertyPage _Page;
			/// <summary>
			/// MakeCommand and MakeArguments mirror Command and Arguments of MakeCommandTemplate.
			/// </summary>
			string _MakefilePath, _ConfigurationName, _MakeCommand, _MakeArguments;

			public ModelImpl()
			{
				_Page = new MakeBuildPropertyPage(this);
			}

			public PropertyPageAutoSizeMode AutoSizeMode => PropertyPageAutoSizeMode.DockOnTopAndPlaceInsideScrollViewer;
			public UIElement WPFControl => _Page;
			public event SettingsChangedHandler SettingsChanged;

			public string MakefilePath
			{
				get { return _MakefilePath; }
				set { if (_MakefilePath == value) return; _MakefilePath = value; OnPropertyChanged(nameof(MakefilePath)); FireSettingsChanged(); }
			}

			public string ConfigurationName
			{
				get { return _ConfigurationName; }
				set { if (_ConfigurationName == value) return; _ConfigurationName = value; OnPropertyChanged(nameof(ConfigurationName)); FireSettingsChanged(); }
			}

			public string MakeCommand
			{
				get { return _MakeCommand; }
				set { if (_MakeCommand == value) return; _MakeCommand = value; OnPropertyChanged(nameof(MakeCommand)); FireSettingsChanged(); }
			}

			public string MakeArguments
			{
				get { return _MakeArguments; }
				set { if (_MakeArguments == value) return; _MakeArguments = value; OnPropertyChanged(nameof(MakeArguments)); FireSettingsChanged(); }
			}

			/// <summary>
			/// An empty command and arguments leave no make command in the settings (make from PATH
			/// runs); the command keeps the rest of what it had (its host, directory).
			/// </summary>
			public void ExportSettings(object settingsObject, BuildEventArgs ectx)
			{
				var settings = settingsObject.CastToReferenceType<MakeBuildSubsystemSettings>();
				// Empty text exports as null, and so does the configuration name below.
				settings.MakeFilePathRelativeToSourceDir = string.IsNullOrEmpty(_MakefilePath) ? null : _MakefilePath;
				settings.MakeConfigurationName = string.IsNullOrEmpty(_ConfigurationName) ? null : _ConfigurationName;
				// Only when both fields are empty is the template dropped; one non-empty field is
				// enough to keep it.
				if (string.IsNullOrEmpty(_MakeCommand) && string.IsNullOrEmpty(_MakeArguments))
					settings.MakeCommandTemplate = null;
				else
				{
					// The existing template object is reused, so only Command and Arguments change
					// on it.
					var command = settings.MakeCommandTemplate ?? new CommandLineAction();
					// For example, an empty command with arguments "-j4" exports Command "make"
					// and Arguments "-j4".
					command.Command = string.IsNullOrEmpty(_MakeCommand) ? "make" : _MakeCommand;
					command.Arguments = string.IsNullOrEmpty(_MakeArguments) ? null : _MakeArguments;
					settings.MakeCommandTemplate = command;
				}
			}

			public void ImportSettings(object settingsObject, object pendingChanges)
			{
				var settings = settingsObject.CastToReferenceType<MakeBuildSubsystemSettings>();
				_MakefilePath = settings.MakeFilePathRelativeToSourceDir;
				_ConfigurationName = settings.MakeConfigurationName;
				// A null template shows both fields empty. An imported Command "make" stays in the
				// field, so export keeps the template rather than clearing it.
				_MakeCommand = settings.MakeCommandTemplate?.Command;
				_MakeArguments = settings.MakeCommandTemplate?.Arguments;
				// The fields were set directly, so no SettingsChanged fires; this loop only
				// refreshes the bindings.
				foreach (var name in new[] { nameof(MakefilePath), nameof(ConfigurationName), nameof(MakeCommand), nameof(MakeArguments) })
					OnPropertyChanged(name);
			}

			public bool TryUpdateProjectContext(ProjectConfiguration newProjectContext, RouteEntry ctx2)
			{
				// Returns true without keeping the configuration, as nothing here depends on it.
				return true;
			}

			void FireSettingsChanged()
			{
				SettingsChanged?.Invoke(_Page, EventArgs.Empty);
			}
		}

		internal class Stub : SettingsCaster.PropertyPageFactoryBase, IPropertyPageDescriptor
		{
			public int SortOrder => 2097153;
			public ProjectPropertyPageIcon Icon => ProjectPropertyPageIcon.BasicBuild;
			public string Title => "Make Settings";

			public IComponentHost2 CreatePropertyPage(ProjectConfiguration newProjectContext, RouteEntry ctx2)
			{
				// Each request builds a separate model and page.
				return new ModelImpl();
			}
		}
	}
}

/*
 * Binds a configuration's QMake build settings to a WPF page through a view model that creates its
 * page and passes itself to it. Every property setter goes through Set, which raises both a
 * property-change notification and SettingsChanged. ImportSettings fills the fields directly and
 * sends a single notification for all properties, so loading reports no change. ExportSettings
 * turns empty texts into null or default commands, and edits the qmake and make command objects
 * already in the settings rather than replacing them. Stub creates a fresh model and page for each
 * request.
 */
using System;
using System.Windows;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.QMake;
using ZalmeZa.Commands;

namespace VisualGDB.Common_GUI.WPF.Property_pages.Build
{
	/// <summary>
	/// The QMake build settings of a configuration (QMakeBuildSubsystemSettings): the Makefile that
	/// qmake writes, the configuration file, the qmake and make commands, and what is done around
	/// the build (the .pro source list, the generated headers).
	/// </summary>
	partial class QMakeBuildPropertyPage
	{
		public ModelImpl Model { get; }

		public QMakeBuildPropertyPage(ModelImpl model)
		{
			// Model is set before InitializeComponent so it is already available while the markup
			// loads.
			Model = model;
			InitializeComponent();
		}

		public class ModelImpl : ObservableBase, IComponentHost2
		{
			readonly QMakeBuildPropertyPage _Page;
			/// <summary>
			/// These back the bound properties. After an import they hold the settings' values,
			/// with null wherever a setting or command object is missing.
			/// </summary>
			string _MakefilePath, _ConfigurationName, _QMakeCommand, _QMakeArguments, _MakeCommand, _MakeArguments, _GeneratedFilesFolder;
			bool _UpdateSourcesInQmakeFile, _DownloadGeneratedHeaders;

			public ModelImpl()
			{
				_Page = new QMakeBuildPropertyPage(this);
			}

			public PropertyPageAutoSizeMode AutoSizeMode => PropertyPageAutoSizeMode.DockOnTopAndPlaceInsideScrollViewer;
			public UIElement WPFControl => _Page;
			public event SettingsChangedHandler SettingsChanged;

			/// <summary>
			/// Equals(object, object) compares strings by value and bools after boxing, so writing
			/// an equal value raises nothing. Otherwise the field is updated through the ref, bound
			/// controls are notified, and SettingsChanged is raised with the page as sender.
			/// </summary>
			void Set<T>(ref T field, T value, string name)
			{
				if (Equals(field, value))
					return;
				field = value;
				OnPropertyChanged(name);
				SettingsChanged?.Invoke(_Page, EventArgs.Empty);
			}

			public string MakefilePath { get => _MakefilePath; set => Set(ref _MakefilePath, value, nameof(MakefilePath)); }
			public string ConfigurationName { get => _ConfigurationName; set => Set(ref _ConfigurationName, value, nameof(ConfigurationName)); }
			public string QMakeCommand { get => _QMakeCommand; set => Set(ref _QMakeCommand, value, nameof(QMakeCommand)); }
			public string QMakeArguments { get => _QMakeArguments; set => Set(ref _QMakeArguments, value, nameof(QMakeArguments)); }
			public string MakeCommand { get => _MakeCommand; set => Set(ref _MakeCommand, value, nameof(MakeCommand)); }
			public string MakeArguments { get => _MakeArguments; set => Set(ref _MakeArguments, value, nameof(MakeArguments)); }
			public string GeneratedFilesFolder { get => _GeneratedFilesFolder; set => Set(ref _GeneratedFilesFolder, value, nameof(GeneratedFilesFolder)); }
			public bool UpdateSourcesInQmakeFile { get => _UpdateSourcesInQmakeFile; set => Set(ref _UpdateSourcesInQmakeFile, value, nameof(UpdateSourcesInQmakeFile)); }
			public bool DownloadGeneratedHeaders { get => _DownloadGeneratedHeaders; set => Set(ref _DownloadGeneratedHeaders, value, nameof(DownloadGeneratedHeaders)); }

			/// <summary>
			/// An empty make command and arguments leave no make command in the settings (make from
			/// PATH runs); each command keeps the rest of what it had (its host, directory).
			/// </summary>
			public void ExportSettings(object settingsObject, BuildEventArgs ectx)
			{
				var settings = settingsObject.CastToReferenceType<QMakeBuildSubsystemSettings>();
				settings.MakeFilePathRelativeToSourceDir = string.IsNullOrEmpty(_MakefilePath) ? null : _MakefilePath;
				settings.MakeConfigurationName = string.IsNullOrEmpty(_ConfigurationName) ? null : _ConfigurationName;
				// The qmake command is always stored: an empty text becomes "qmake", and a new
				// CommandLineAction is made when the settings had none, so exporting never leaves
				// QMakeCommand null.
				var qmake = settings.QMakeCommand ?? new CommandLineAction();
				qmake.Command = string.IsNullOrEmpty(_QMakeCommand) ? "qmake" : _QMakeCommand;
				settings.QMakeCommand = qmake;
				settings.QMakeAdditionalArguments = string.IsNullOrEmpty(_QMakeArguments) ? null : _QMakeArguments;
				// The make command is removed only when both texts are empty. For example, an
				// empty command with arguments "-j4" gives Command "make" and Arguments "-j4",
				// while command "mingw32-make" with no arguments gives that command and null
				// Arguments.
				if (string.IsNullOrEmpty(_MakeCommand) && string.IsNullOrEmpty(_MakeArguments))
					settings.MakeCommandTemplate = null;
				else
				{
					var make = settings.MakeCommandTemplate ?? new CommandLineAction();
					make.Command = string.IsNullOrEmpty(_MakeCommand) ? "make" : _MakeCommand;
					make.Arguments = string.IsNullOrEmpty(_MakeArguments) ? null : _MakeArguments;
					settings.MakeCommandTemplate = make;
				}
				settings.GeneratedFilesFolder = string.IsNullOrEmpty(_GeneratedFilesFolder) ? null : _GeneratedFilesFolder;
				settings.UpdateSourcesInQmakeFile = _UpdateSourcesInQmakeFile;
				settings.DownloadGeneratedHeaders = _DownloadGeneratedHeaders;
			}

			public void ImportSettings(object settingsObject, object pendingChanges)
			{
				var settings = settingsObject.CastToReferenceType<QMakeBuildSubsystemSettings>();
				// Missing command objects give null texts, which the page shows as empty and
				// ExportSettings turns back into the defaults.
				_MakefilePath = settings.MakeFilePathRelativeToSourceDir;
				_ConfigurationName = settings.MakeConfigurationName;
				_QMakeCommand = settings.QMakeCommand?.Command;
				_QMakeArguments = settings.QMakeAdditionalArguments;
				_MakeCommand = settings.MakeCommandTemplate?.Command;
				_MakeArguments = settings.MakeCommandTemplate?.Arguments;
				_GeneratedFilesFolder = settings.GeneratedFilesFolder;
				_UpdateSourcesInQmakeFile = settings.UpdateSourcesInQmakeFile;
				_DownloadGeneratedHeaders = settings.DownloadGeneratedHeaders;
				// A null property name replaces one notification per property; WPF bindings read
				// it as a change to every property.
				OnPropertyChanged(null);
			}

			public bool TryUpdateProjectContext(ProjectConfiguration newProjectContext, RouteEntry ctx2)
			{
				// Accepts every configuration and changes nothing.
				return true;
			}
		}

		internal class Stub : SettingsCaster.PropertyPageFactoryBase, IPropertyPageDescriptor
		{
			public int SortOrder => 2097153;
			public ProjectPropertyPageIcon Icon => ProjectPropertyPageIcon.BasicBuild;
			public string Title => "QMake Settings";

			public IComponentHost2 CreatePropertyPage(ProjectConfiguration newProjectContext, RouteEntry ctx2)
			{
				// Each request gets a new model and page; the configuration and route are not
				// used.
				return new ModelImpl();
			}
		}
	}
}

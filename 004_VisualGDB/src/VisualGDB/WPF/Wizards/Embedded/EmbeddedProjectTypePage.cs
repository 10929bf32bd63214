/*
 * Builds, in code, a WPF page for choosing the embedded project kind, build system, language
 * standard, test framework and output options, with every control bound by property name to a
 * ControllerImpl that serves as both the page's DataContext and its state. Radio buttons write the
 * controller's enum properties directly, and check boxes, combo boxes and text fields use two-way
 * bindings. The controller raises property-change events so that dependent rows enable and disable
 * themselves, and it re-runs input validation whenever a value that validation reads changes. When
 * the user moves forward, CommitPage loads the chosen template file or runs the chosen importer,
 * and caches the result for the later pages.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using BSPEngine;
using Dravidor.GUI.Portable.Dialogs;
using VisualGDB.Backend;
using VisualGDB.TestEngine;
using VisualGDB.Wizard.Portable.CMake.GUI;
using VisualGDB.Wizard.Portable.Embedded;
using VisualGDB.Wizard.Windows;

namespace VisualGDB.WPF.Wizards.Embedded
{
	/// <summary>
	/// The first page of the classic embedded wizard: what kind of project to make (a new
	/// executable or library, an import of existing sources with a custom build, into a new
	/// Makefile or as a CMake project, a project of another IDE, or one made from an exported
	/// template), the build system (MSBuild, GNU Make or Advanced CMake), the language standard,
	/// the extra output formats and, for a unit test project, its test framework.
	/// </summary>
	public class EmbeddedProjectTypePage : UserControl
	{
		public EmbeddedProjectTypePage(string projectNameBase)
		{
			// Bindings below use bare property names, so they resolve against this DataContext,
			// which the child controls inherit.
			DataContext = Controller = new ControllerImpl(this, projectNameBase);
			Content = CreateControls(Controller);
		}

		public ControllerImpl Controller { get; }

		static UIElement CreateControls(ControllerImpl model)
		{
			var panel = new StackPanel { Margin = new Thickness(10) };
			panel.Children.Add(new TextBlock { Text = $"Select how {model.ProjectNameBase} is made:", Margin = new Thickness(0, 0, 0, 4) });

			// One radio per enum value, in declaration order. The radios are not bound: each reads
			// ProjectType once for its initial check and writes it on Checked, while the shared
			// GroupName unchecks the others.
			foreach (var kind in (EmbeddedProjectType[])Enum.GetValues(typeof(EmbeddedProjectType)))
			{
				var button = new RadioButton { Content = TypeCaption(kind), GroupName = "ProjectType", Margin = new Thickness(0, 2, 0, 2), IsChecked = model.ProjectType == kind };
				button.Checked += (s, e) => model.ProjectType = kind;
				panel.Children.Add(button);
			}

			var template = new DockPanel { Margin = new Thickness(20, 2, 0, 2) };
			// The row follows ProjectType because the ProjectType setter also raises a change for
			// IsFromTemplate.
			template.SetBinding(IsEnabledProperty, new Binding(nameof(ControllerImpl.IsFromTemplate)));
			template.Children.Add(new TextBlock { Text = "Template file:", Width = 120 });
			template.Children.Add(BrowseBox(nameof(ControllerImpl.TemplateFile), "Project templates|*.vgdbtemplate"));
			panel.Children.Add(template);

			var imported = new StackPanel { Margin = new Thickness(20, 2, 0, 2) };
			imported.SetBinding(IsEnabledProperty, new Binding(nameof(ControllerImpl.IsImported3rdParty)));
			var importer = new ComboBox { MinWidth = 250, HorizontalAlignment = HorizontalAlignment.Left };
			// Reading Importers through this binding is what first loads the importer plug-ins.
			importer.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(ControllerImpl.Importers)));
			importer.SetBinding(Selector.SelectedItemProperty, new Binding(nameof(ControllerImpl.SelectedImporter)) { Mode = BindingMode.TwoWay });
			// Lists each importer by its UniqueID, the same value CommitPage later stores on the
			// imported project.
			importer.DisplayMemberPath = nameof(IExternalProjectImporter.UniqueID);
			imported.Children.Add(importer);
			var importedFile = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
			importedFile.Children.Add(new TextBlock { Text = "Project file:", Width = 100 });
			importedFile.Children.Add(BrowseBox(nameof(ControllerImpl.ImportedProjectFile), "All files|*.*"));
			imported.Children.Add(importedFile);
			imported.Children.Add(CheckBox("Create the new project in the imported project's directory", nameof(ControllerImpl.MoveImportedProject)));
			imported.Children.Add(CheckBox("Name the new project after the imported one", nameof(ControllerImpl.RenameImportedProject)));
			panel.Children.Add(imported);

			var copy = CheckBox("Copy the imported sources into the project directory", nameof(ControllerImpl.CopyImportedFiles));
			copy.Margin = new Thickness(20, 2, 0, 2);
			// Enabled for both source-import kinds, ImportWithCustomBuild and
			// ImportIntoNewMakefile, through IsSourceImport.
			copy.SetBinding(IsEnabledProperty, new Binding(nameof(ControllerImpl.IsSourceImport)));
			panel.Children.Add(copy);

			panel.Children.Add(new TextBlock { Text = "Build the project with:", Margin = new Thickness(0, 8, 0, 2) });
			// A fixed list rather than Enum.GetValues, so only these three subsystems are offered,
			// in this order.
			foreach (var subsystem in new[] { NewEmbeddedProjectSubsystem.MSBuild, NewEmbeddedProjectSubsystem.Make, NewEmbeddedProjectSubsystem.CMake })
			{
				var button = new RadioButton { Content = SubsystemCaption(subsystem), GroupName = "Subsystem", Margin = new Thickness(0, 2, 0, 2), IsChecked = model.Subsystem == subsystem };
				button.Checked += (s, e) => model.Subsystem = subsystem;
				panel.Children.Add(button);
			}

			panel.Children.Add(new TextBlock { Text = "Language standard:", Margin = new Thickness(0, 8, 0, 2) });
			var standards = new ComboBox { MinWidth = 250, HorizontalAlignment = HorizontalAlignment.Left };
			// The list may be empty when no standards data was found, and the selection starts as
			// null.
			standards.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(ControllerImpl.LanguageStandards)));
			standards.SetBinding(Selector.SelectedItemProperty, new Binding(nameof(ControllerImpl.SelectedLanguageStandard)) { Mode = BindingMode.TwoWay });
			panel.Children.Add(standards);

			var unitTest = CheckBox("Unit test project with the test framework:", nameof(ControllerImpl.IsUnitTest));
			unitTest.Margin = new Thickness(0, 8, 0, 2);
			panel.Children.Add(unitTest);
			var frameworks = new ComboBox { Margin = new Thickness(20, 2, 0, 2), MinWidth = 250, HorizontalAlignment = HorizontalAlignment.Left };
			frameworks.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(ControllerImpl.TestFrameworks)));
			frameworks.SetBinding(Selector.SelectedItemProperty, new Binding(nameof(ControllerImpl.SelectedTestFramework)) { Mode = BindingMode.TwoWay });
			// The framework list stays filled but is greyed out unless IsUnitTest is set.
			frameworks.SetBinding(IsEnabledProperty, new Binding(nameof(ControllerImpl.IsUnitTest)));
			panel.Children.Add(frameworks);

			panel.Children.Add(CheckBox("Generate C++ source files", nameof(ControllerImpl.GenerateCPP)));
			panel.Children.Add(CheckBox("Generate a .bin file", nameof(ControllerImpl.GenerateBin)));
			panel.Children.Add(CheckBox("Generate an Intel HEX file", nameof(ControllerImpl.GenerateHex)));
			panel.Children.Add(CheckBox("Build source files in parallel", nameof(ControllerImpl.MultiThreadedBuild)));
			panel.Children.Add(CheckBox("Show the advanced build and MSBuild property pages", nameof(ControllerImpl.EnableAdvancedPages)));

			// Wrapped so that the long page can scroll vertically when the wizard window is short.
			return new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
		}

		/// <summary>
		/// The helper shares its name with the WPF type; in the return type and after new, the name
		/// still means the type.
		/// </summary>
		static CheckBox CheckBox(string caption, string property)
		{
			var box = new CheckBox { Content = caption, Margin = new Thickness(0, 2, 0, 2) };
			// Two-way binding, so toggling the box calls the matching controller setter.
			box.SetBinding(ToggleButton.IsCheckedProperty, new Binding(property) { Mode = BindingMode.TwoWay });
			return box;
		}

		/// <summary>
		/// A text field with a "..." button that picks a file; the text is bound to the given
		/// controller property.
		/// </summary>
		static UIElement BrowseBox(string property, string filter)
		{
			var row = new DockPanel();
			var text = new TextBox();
			// PropertyChanged updates the controller on every keystroke, so each edit clears any
			// cached template or import and re-runs validation.
			text.SetBinding(TextBox.TextProperty, new Binding(property) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
			var browse = new Button { Content = "...", MinWidth = 24, Margin = new Thickness(4, 0, 0, 0) };
			browse.Click += (s, e) =>
			{
				// The dialog starts from whatever path is already typed.
				var dlg = new Microsoft.Win32.OpenFileDialog { Filter = filter, FileName = text.Text };
				// ShowDialog returns a nullable bool; only true means a file was picked. Writing
				// text.Text then flows to the controller through the binding.
				if (dlg.ShowDialog() == true)
					text.Text = dlg.FileName;
			};
			// The button is docked right and added first, so the text box, as the last child,
			// fills the remaining width.
			DockPanel.SetDock(browse, Dock.Right);
			row.Children.Add(browse);
			row.Children.Add(text);
			return row;
		}

		/// <summary>
		/// NewELF and any value not listed here fall to the default caption.
		/// </summary>
		static string TypeCaption(EmbeddedProjectType kind)
		{
			switch (kind)
			{
				case EmbeddedProjectType.NewStaticLibrary:
					return "Create a new static library";
				case EmbeddedProjectType.ImportWithCustomBuild:
					return "Import an existing project built with its own commands";
				case EmbeddedProjectType.ImportIntoNewMakefile:
					return "Import existing sources into a new project";
				case EmbeddedProjectType.FromTemplate:
					return "Create a project from an exported template";
				case EmbeddedProjectType.Imported3rdParty:
					return "Import a project of another IDE";
				case EmbeddedProjectType.ImportCMake:
					return "Import an existing CMake project";
				default:
					return "Create a new project";
			}
		}

		/// <summary>
		/// MSBuild, and any other value, gets the default caption.
		/// </summary>
		static string SubsystemCaption(NewEmbeddedProjectSubsystem subsystem)
		{
			switch (subsystem)
			{
				case NewEmbeddedProjectSubsystem.Make:
					return "GNU Make";
				case NewEmbeddedProjectSubsystem.CMake:
					return "Advanced CMake";
				default:
					return "MSBuild";
			}
		}

		/// <summary>
		/// Which of the page's project kinds is chosen, as the wizard's page visibility asks it.
		/// </summary>
		public class ProjectKindSelection
		{
			/// <summary>
			/// Holds the controller rather than a copy of its state, so NewProject always reflects
			/// the current ProjectType.
			/// </summary>
			readonly ControllerImpl _Controller;

			public ProjectKindSelection(ControllerImpl controller)
			{
				_Controller = controller;
			}

			/// <summary>
			/// A new executable, which may start from one of the device's samples.
			/// </summary>
			public bool NewProject => _Controller.ProjectType == EmbeddedProjectType.NewELF;
		}

		public class ControllerImpl : WizardPageController
		{
			/// <summary>
			/// Starts at the enum's zero value, which is also the radio checked first.
			/// </summary>
			EmbeddedProjectType _ProjectType;
			/// <summary>
			/// Only the field defaults below set the page's initial choices, because the radios and
			/// boxes read them once when they are built.
			/// </summary>
			NewEmbeddedProjectSubsystem _Subsystem = NewEmbeddedProjectSubsystem.MSBuild;
			CLanguageStandard _SelectedLanguageStandard;
			/// <summary>
			/// C++, .bin output and parallel builds start on; HEX output, copying sources and
			/// advanced pages start off.
			/// </summary>
			bool _GenerateCPP = true, _GenerateBin = true, _GenerateHex, _MultiThreadedBuild = true, _CopyImportedFiles, _EnableAdvancedPages;
			bool _IsUnitTest, _MoveImportedProject, _RenameImportedProject = true;
			PortableProjectTypePage.TestFrameworkOption _SelectedTestFramework;
			string _TemplateFile, _ImportedProjectFile;
			IExternalProjectImporter _SelectedImporter;
			IExternalProjectImporter[] _Importers;

			public ControllerImpl(UIElement control, string projectNameBase)
				: base(control, "Project Type")
			{
				ProjectNameBase = projectNameBase;
				RadioButtons = new ProjectKindSelection(this);
				// An empty array stands in for missing data, so the combo's ItemsSource is never
				// null.
				LanguageStandards = KnownDataFiles.LanguageStandards.Value ?? new CLanguageStandard[0];
				// Wraps each installed framework's key/value pair. The first is preselected; with
				// none installed the selection is null, which validation rejects only when
				// IsUnitTest is set.
				TestFrameworks = AppHost.InstalledTestFrameworks().Select(kv => new PortableProjectTypePage.TestFrameworkOption(kv.Key, kv.Value)).ToArray();
				_SelectedTestFramework = TestFrameworks.FirstOrDefault();
			}

			public string ProjectNameBase { get; }
			public ProjectKindSelection RadioButtons { get; }
			public CLanguageStandard[] LanguageStandards { get; }
			public PortableProjectTypePage.TestFrameworkOption[] TestFrameworks { get; }

			public EmbeddedProjectType ProjectType
			{
				get => _ProjectType;
				set
				{
					// The derived Is* properties are recomputed on read, so they are announced
					// here to refresh the enabled rows. Validation is then re-run, because which
					// checks apply depends on the type.
					_ProjectType = value;
					OnPropertyChanged(nameof(ProjectType));
					OnPropertyChanged(nameof(IsFromTemplate));
					OnPropertyChanged(nameof(IsImported3rdParty));
					OnPropertyChanged(nameof(IsSourceImport));
					RaiseInputsValidChangedEvent();
				}
			}

			public bool IsFromTemplate => _ProjectType == EmbeddedProjectType.FromTemplate;
			public bool IsImported3rdParty => _ProjectType == EmbeddedProjectType.Imported3rdParty;
			public bool IsSourceImport => _ProjectType == EmbeddedProjectType.ImportWithCustomBuild || _ProjectType == EmbeddedProjectType.ImportIntoNewMakefile;

			public NewEmbeddedProjectSubsystem Subsystem
			{
				get => _Subsystem;
				// UseMSBuild and UseAdvancedCMake are computed from this field on each read.
				set { _Subsystem = value; OnPropertyChanged(nameof(Subsystem)); }
			}

			public bool UseMSBuild => _Subsystem == NewEmbeddedProjectSubsystem.MSBuild;
			public bool UseAdvancedCMake => _Subsystem == NewEmbeddedProjectSubsystem.CMake;

			/// <summary>
			/// Null: the toolchain's default standard.
			/// </summary>
			public CLanguageStandard SelectedLanguageStandard
			{
				get => _SelectedLanguageStandard;
				set { _SelectedLanguageStandard = value; OnPropertyChanged(nameof(SelectedLanguageStandard)); }
			}

			public bool GenerateCPP
			{
				get => _GenerateCPP;
				set { _GenerateCPP = value; OnPropertyChanged(nameof(GenerateCPP)); }
			}

			/// <summary>
			/// C++ sources are made when asked for and the language standard is not a C-only one,
			/// and always when the chosen test framework is C++-only.
			/// </summary>
			public bool EffectiveGenerateCPP => (_GenerateCPP && _SelectedLanguageStandard?.CPP != false) || (TestFrameworkObject != null && _SelectedTestFramework.CPPOnly);

			public bool GenerateBin
			{
				get => _GenerateBin;
				set { _GenerateBin = value; OnPropertyChanged(nameof(GenerateBin)); }
			}

			public bool GenerateHex
			{
				get => _GenerateHex;
				set { _GenerateHex = value; OnPropertyChanged(nameof(GenerateHex)); }
			}

			public bool MultiThreadedBuild
			{
				get => _MultiThreadedBuild;
				set { _MultiThreadedBuild = value; OnPropertyChanged(nameof(MultiThreadedBuild)); }
			}

			public bool CopyImportedFiles
			{
				get => _CopyImportedFiles;
				set { _CopyImportedFiles = value; OnPropertyChanged(nameof(CopyImportedFiles)); }
			}

			public bool EnableAdvancedPages
			{
				get => _EnableAdvancedPages;
				set { _EnableAdvancedPages = value; OnPropertyChanged(nameof(EnableAdvancedPages)); }
			}

			public bool IsUnitTest
			{
				get => _IsUnitTest;
				// Re-validates because a unit test project requires a test framework.
				set { _IsUnitTest = value; OnPropertyChanged(nameof(IsUnitTest)); RaiseInputsValidChangedEvent(); }
			}

			public PortableProjectTypePage.TestFrameworkOption SelectedTestFramework
			{
				get => _SelectedTestFramework;
				// Re-validates because clearing the framework makes a unit test project invalid.
				set { _SelectedTestFramework = value; OnPropertyChanged(nameof(SelectedTestFramework)); RaiseInputsValidChangedEvent(); }
			}

			/// <summary>
			/// The test framework of a unit test project; null for other projects.
			/// </summary>
			public TestFrameworkDefinition TestFrameworkObject => _IsUnitTest ? _SelectedTestFramework?.Definition : null;

			public string TemplateFile
			{
				get => _TemplateFile;
				// Dropping the cached template makes CommitPage read the new file, instead of
				// keeping the template loaded from the old path.
				set { _TemplateFile = value; ProjectTemplate = null; OnPropertyChanged(nameof(TemplateFile)); RaiseInputsValidChangedEvent(); }
			}

			/// <summary>
			/// The template read from TemplateFile when the page is left (FromTemplate only).
			/// </summary>
			public EmbeddedUserProjectTemplate ProjectTemplate { get; private set; }

			/// <summary>
			/// The project importer plug-ins, loaded when first listed.
			/// </summary>
			public IExternalProjectImporter[] Importers
			{
				get
				{
					// Loaded once per controller; the array is then reused even if it is empty.
					if (_Importers == null)
						_Importers = AppHost.FrameworkCatalog.LoadExternalImporters().ToArray();
					return _Importers;
				}
			}

			public IExternalProjectImporter SelectedImporter
			{
				get => _SelectedImporter;
				// A different importer means the cached import is stale, so CommitPage will import
				// again.
				set { _SelectedImporter = value; ImportedProject = null; OnPropertyChanged(nameof(SelectedImporter)); RaiseInputsValidChangedEvent(); }
			}

			public string ImportedProjectFile
			{
				get => _ImportedProjectFile;
				// As with the importer, a new path discards the cached import.
				set { _ImportedProjectFile = value; ImportedProject = null; OnPropertyChanged(nameof(ImportedProjectFile)); RaiseInputsValidChangedEvent(); }
			}

			/// <summary>
			/// The project of another IDE as its importer read it when the page was left
			/// (Imported3rdParty only).
			/// </summary>
			public ImportedExternalProject ImportedProject { get; private set; }

			public bool MoveImportedProject
			{
				get => _MoveImportedProject;
				set { _MoveImportedProject = value; OnPropertyChanged(nameof(MoveImportedProject)); }
			}

			public bool RenameImportedProject
			{
				get => _RenameImportedProject;
				set { _RenameImportedProject = value; OnPropertyChanged(nameof(RenameImportedProject)); }
			}

			/// <summary>
			/// Returns the first failing check's message, or null when the inputs are valid. For
			/// example, an Imported3rdParty choice with neither importer nor file reports the
			/// missing importer first.
			/// </summary>
			public override string CheckInputsAndReturnErrorIfAny()
			{
				// Applies whatever the project type, since any kind can be a unit test project.
				if (_IsUnitTest && _SelectedTestFramework == null)
					return "Please select a test framework. If none is listed, install one first.";
				if (IsFromTemplate && string.IsNullOrEmpty(_TemplateFile))
					return "Please select a project template.";
				if (IsImported3rdParty && _SelectedImporter == null)
					return "Please select a project importer.";
				if (IsImported3rdParty && string.IsNullOrEmpty(_ImportedProjectFile))
					return "Please select the project file to import.";
				return null;
			}

			/// <summary>
			/// Leaving the page forward reads the chosen template or imports the chosen project, so
			/// the pages after it see them.
			/// </summary>
			public override void CommitPage(PageCommitMode commitMode)
			{
				// Loading happens only when moving forward; other commit modes go straight to the
				// base call.
				if (commitMode == PageCommitMode.NextPageSelected)
				{
					// A template already loaded and not invalidated by a new path is reused when
					// the user comes back and goes forward again.
					if (IsFromTemplate && ProjectTemplate == null)
					{
						// Any exception here leaves CommitPage before base.CommitPage runs.
						if (!File.Exists(_TemplateFile))
							throw new Exception(_TemplateFile + " does not exist");
						ProjectTemplate = XmlTools.LoadObject<EmbeddedUserProjectTemplate>(_TemplateFile);
						// Keeps the source path on the loaded template object.
						ProjectTemplate.TemplateFile = _TemplateFile;
					}

					if (IsImported3rdParty && ImportedProject == null)
					{
						// Resolves a relative path against the process's current directory, and
						// that full path is used from here on.
						string file = Path.GetFullPath(_ImportedProjectFile);
						if (!File.Exists(file))
							throw new Exception(file + " does not exist");
						// The importer runs with the wizard invocation context; a null result is
						// turned into an exception, so ImportedProject is never set to null here.
						var project = _SelectedImporter.ImportProject(new ProjectImportParameters { ProjectFile = file }, new ProjectImportService(ProjectImporterInvocationContext.Wizard, null))
							?? throw new Exception("Project importer returned an empty project");
						// Keeps the path the importer reported, falling back to the resolved file.
						project.OriginalProjectFile = project.OriginalProjectFile ?? file;
						// Tags the project with the importer that produced it.
						project.ImporterID = _SelectedImporter.UniqueID;
						ImportedProject = project;
					}
				}
				// Reached only when the template load or import above succeeded or was not needed.
				base.CommitPage(commitMode);
			}
		}
	}
}

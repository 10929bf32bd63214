/*
 * Backs the wizard page where the user chooses between creating a new project and importing an
 * existing folder. The XAML view binds to ControllerImpl, whose property setters notify both the
 * view and the wizard: NewProject triggers a page-visibility update, while ExistingProject and
 * ImportedProject trigger revalidation. CheckInputsAndReturnErrorIfAny rejects an import folder
 * that lacks the check file, and Export writes the choice into WizardState. The file selector
 * stores a folder, while its browse dialog works on the check file inside that folder.
 */
using BSPEngine;
using Dravidor.GUI.Portable.Dialogs;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.WPF.Wizards.Controls;
using VisualGDB.Wizard.Common;

namespace VisualGDB.WPF.Wizards.Common
{
	/// <summary>
	/// Interaction logic for SimpleNewProjectTypePage.xaml
	/// </summary>
	partial class SimpleNewProjectTypePage : UserControl
	{
		public SimpleNewProjectTypePage(CommonTools checkedTools, string importedProjectCheckFile = "CMakeLists.txt", FrameworkElement hintControl = null)
		{
			InitializeComponent();
			// One controller object serves both as the binding source and as the page controller
			// exposed through Controller.
			this.DataContext = Controller = new ControllerImpl(this, checkedTools, importedProjectCheckFile, hintControl);
		}

		public ControllerImpl Controller { get; }

		public class ControllerImpl : WizardPageController
		{
			public ControllerImpl(UIElement control, CommonTools checkedTools, string importedProjectCheckFile, FrameworkElement hintControl)
				: base(control, "Project Type")
			{
				CommonTools = checkedTools;
				ImportedProjectCheckFile = importedProjectCheckFile;
				Hint = hintControl;
			}

			/// <summary>
			/// File dialog filter that shows only the check file, for example
			/// "CMakeLists.txt|CMakeLists.txt".
			/// </summary>
			public string ImportFilter => $"{ImportedProjectCheckFile}|{ImportedProjectCheckFile}";

			bool _NewProject = true;
			/// <summary>
			/// Changing NewProject can show or hide other wizard pages, so it raises the visibility
			/// event rather than a validation one.
			/// </summary>
			public bool NewProject { get => _NewProject; set { _NewProject = value; OnPropertyChanged(nameof(NewProject)); RaiseUpdatePageVisibilityEvent(); } }
			bool _ExistingProject;
			public bool ExistingProject { get => _ExistingProject; set { _ExistingProject = value; OnPropertyChanged(nameof(ExistingProject)); RaiseInputsValidChangedEvent(); } }
			string _ImportedProject;
			public string ImportedProject { get => _ImportedProject; set { _ImportedProject = value; OnPropertyChanged(nameof(ImportedProject)); RaiseInputsValidChangedEvent(); } }
			bool _RelocateImportedProject;
			public bool RelocateImportedProject { get => _RelocateImportedProject; set { _RelocateImportedProject = value; OnPropertyChanged(nameof(RelocateImportedProject)); } }

		public readonly string ImportedProjectCheckFile;
			public CommonTools CommonTools { get; }
			public FrameworkElement Hint { get; }

			public override string CheckInputsAndReturnErrorIfAny()
			{
				if (ExistingProject)
				{
					if (string.IsNullOrEmpty(ImportedProject))
						return "Please specify the project to import";

					// The folder is valid only if it holds the check file directly, so C:\proj
					// needs C:\proj\CMakeLists.txt.
					if (!System.IO.File.Exists(ImportedProject + "\\" + ImportedProjectCheckFile))
						return "Missing " + ImportedProject + "\\" + ImportedProjectCheckFile;
				}
				return base.CheckInputsAndReturnErrorIfAny();
			}

			public override void PreparePage(PageActivationMode activationMode)
			{
				base.PreparePage(activationMode);
			}

			public override void CommitPage(PageCommitMode commitMode)
			{
				base.CommitPage(commitMode);
			}

			public void Export(WizardState stateObject, string projectDir)
			{
				if (ExistingProject)
				{
					stateObject.Kind = ProjectImportType.ImportAsSourceTree;
					stateObject.AlternateDirectory = ImportedProject;
					// Relocating puts the Visual Studio project into the imported folder itself
					// instead of the wizard's project folder.
					if (RelocateImportedProject)
						stateObject.VSProjectDirectory = stateObject.AlternateDirectory;
					else
						stateObject.VSProjectDirectory = projectDir;
				}
				else
				{
					// New projects leave VSProjectDirectory as it was; only the import branch sets
					// it.
					stateObject.Kind = ProjectImportType.MigrateAsAdvancedWizard;
					stateObject.AlternateDirectory = null;
				}
			}

		}

		private void FileSelector_MapPath(object sender, Dravidor.GUI.WPF.FilesAndLists.MapPathEventArgs e)
		{
			// The browse dialog returns the check file's path, and only its folder is kept, so
			// C:\proj\CMakeLists.txt becomes C:\proj. A path that GetDirectoryName rejects is left
			// unchanged.
			if (e.Direction == Dravidor.GUI.WPF.FilesAndLists.PathMapDirection.BrowseToTextBox)
			{
				try
				{
					e.Path = System.IO.Path.GetDirectoryName(e.Path);
				}
				catch
				{
				}
			}
			else
			{
				// In the other direction the check file name is appended so the dialog opens on
				// that file; an empty path stays empty.
				if (!string.IsNullOrEmpty(e.Path))
					e.Path = e.Path + "\\" + Controller.ImportedProjectCheckFile;
			}
		}
	}

	/// <summary>
	/// Plain field container for CMake import choices; nothing in this file reads or writes it.
	/// </summary>
	public class CMakeImportSettings
	{
		public string CMakeCommand;
		public ZalmeZa.Commands.ModifiedEnvirionment CMakeEnvironment;
		public VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings.CMakeBuildType DebugBuildType;
		public string DebugSubdir;
		public VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings.CMakeBuildType ReleaseBuildType;
		public string ReleaseSubdir;
		public string MainTargetName;
		public bool ExportCompileCommands;
		public string RelativeSourceDir;
		public string ExistingToolchainFile;
		public bool DisableToolchainFile;
		public ManagedToolchain ParsedToolchain;
		public bool ImportPresets;
	}
}

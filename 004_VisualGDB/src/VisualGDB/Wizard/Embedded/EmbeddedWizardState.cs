using BSPEngine;
using VisualGDB.Backend;
using VisualGDB.TestEngine;
using VisualGDB.Wizard.Common;
using VisualGDB.Wizard.Linux;
using VisualGDB.Wizard.Portable.Embedded;
using VisualGDB.Wizard.Windows;
using VisualGDB.WPF.Wizards.Common;
using VisualGDB.WPF.Wizards.Embedded;

namespace VisualGDB.Wizard.Embedded
{
	/// <summary>
	/// What the embedded project wizards (the classic one and the IXVIRO32CubeMX one) collect on
	/// their pages; the project is made from it once the wizard finishes.
	/// </summary>
	public partial class EmbeddedWizardState : CommonWizardState
	{
		/// <summary>
		/// The directory that the project goes to, as the wizard that asked for it left it.
		/// </summary>
		public string FinalProjectDirectory;

		/// <summary>
		/// The project's name in a form usable for file and CMake target names.
		/// </summary>
		public string SafeProjectName;

		/// <summary>
		/// The name of the project file and of the main source file (without extension).
		/// </summary>
		public string ProjectNameBase;

		public EmbeddedProjectType ProjectType;
		public EmbeddedMCUSettings MCUSettings;
		public NewEmbeddedProjectSubsystem EffectiveProjectSubsystem;

		/// <summary>
		/// The project uses the CMake project subsystem (a .vgdbcmake file instead of a VS project).
		/// </summary>
		public bool CMakeProjectSystemEnabled;

		public bool UseMSBuild;

		/// <summary>
		/// The CMake project's name is written into the CMake project file.
		/// </summary>
		public bool AddCMakeProjectName;

		/// <summary>
		/// The new project's build configurations are added to the solution's configurations.
		/// </summary>
		public bool AddToConfigurations;

		public CLanguageStandard CLanguageStandardFlags;
		public bool GenerateCPPFiles;
		public bool GenerateBin;
		public bool GenerateIntelHex;
		public bool MultiThreadedBuild;

		/// <summary>
		/// The project is made from this template (EmbeddedProjectType.FromTemplate); its debug
		/// settings preset the debug page.
		/// </summary>
		public EmbeddedUserProjectTemplate ProjectTemplate;

		public TestFrameworkDefinition TestFrameworkObject;

		/// <summary>
		/// The project of another IDE that is imported (EmbeddedProjectType.Imported3rdParty).
		/// </summary>
		public ImportedExternalProject Imported3rdPartyProject;

		public SourceImportMode ImportedSourceMode;
		public string ImportSourceDir;
		public bool CopyImportedSources;
		public VisualGDB.Backend.Subsystems.Build.CMake.CMakeProjectSettings CMakeImportSettings;
		public ZalmeZa.Commands.CommandLineAction ImportBuildCommand;
		public ZalmeZa.Commands.CommandLineAction ImportCleanCommand;
		public string ImportedExecutableToDebug;
		public string BuildDirectory;

		public DebugMethodWithAdditionalSettings SelectedDebugMethod;

		/// <summary>
		/// The classic wizard's code completion data, gathered when it finishes.
		/// </summary>
		public EmbeddedCompletionData Completion;

		/// <summary>
		/// The sample that the classic wizard makes the project from (none for an empty project).
		/// </summary>
		public ConfiguredSample SelectedSample;

		/// <summary>
		/// The vendor's sample chosen on the sample page; its device property values override the
		/// selected device's.
		/// </summary>
		public VendorSample SelectedVendorSample;

		/// <summary>
		/// What the classic wizard's advanced pages set.
		/// </summary>
		public CommonAdvancedSettings AdvancedSettings;

		GalleRio.VirtualDirRecord _AllSourceFiles;

		/// <summary>
		/// The source and header files of the imported directory (with its subdirectories), in
		/// its folder layout, scanned as the Windows wizard does; null before a directory is chosen.
		/// </summary>
		public GalleRio.VirtualDirRecord AllSourceFiles
		{
			get
			{
				if (_AllSourceFiles == null && ImportSourceDir != null && System.IO.Directory.Exists(ImportSourceDir))
					_AllSourceFiles = WindowsWizardState.ScanSources(ImportSourceDir);
				return _AllSourceFiles;
			}
		}

		/// <summary>
		/// Called when the wizard finishes: a project whose pages gave no project directory or name
		/// goes to the directory and under the name that the wizard was started with.
		/// </summary>
		public void Complete()
		{
			if (VSProjectDirectory == null)
				VSProjectDirectory = FinalProjectDirectory;
			if (ProjectNameBase == null)
				ProjectNameBase = SafeProjectName;
		}
	}
}

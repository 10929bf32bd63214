using System;
using System.Windows;
using System.Windows.Controls;
using Dravidor.GUI.Portable.Dialogs;
using VisualGDB.Wizard.Windows;

namespace VisualGDB.WPF.Wizards.Windows
{
	/// <summary>
	/// Interaction logic for WindowsProjectTypePage.xaml: the first page of the Windows (MinGW/Cygwin)
	/// wizard, where the user picks a new application, library or Python module, or an import, and the
	/// build system that builds it.
	/// </summary>
	internal partial class WindowsProjectTypePage : UserControl
	{
		public enum BuildSystemType
		{
			Make,
			CMake,
			MSBuild,
		}

		public WindowsProjectTypePage()
		{
			InitializeComponent();
			DataContext = Controller = new ControllerImpl(this);
		}

		public ControllerImpl Controller { get; }

		public class ControllerImpl : WizardPageController
		{
			public ControllerImpl(UIElement control) : base(control, "Project Type")
			{
				LanguageStandards = KnownDataFiles.LanguageStandards.Value ?? new CLanguageStandard[0];
			}

			WindowsProjectType _ProjectType = WindowsProjectType.NewApp;
			BuildSystemType _BuildSystem = BuildSystemType.Make;

			/// <summary>
			/// Changing the project type adds or removes the import and Python pages, so page
			/// visibility is recomputed.
			/// </summary>
			public WindowsProjectType ProjectType
			{
				get => _ProjectType;
				set
				{
					_ProjectType = value;
					OnPropertyChanged(nameof(ProjectType));
					foreach (var name in new[] { nameof(IsNewApplication), nameof(IsNewStaticLibrary), nameof(IsNewDynamicLibrary), nameof(IsPythonModule), nameof(IsImport), nameof(CreateNewProject) })
						OnPropertyChanged(name);
					RaiseUpdatePageVisibilityEvent();
				}
			}

			public bool IsNewApplication { get => ProjectType == WindowsProjectType.NewApp; set { if (value) ProjectType = WindowsProjectType.NewApp; } }
			public bool IsNewStaticLibrary { get => ProjectType == WindowsProjectType.NewStaticLibrary; set { if (value) ProjectType = WindowsProjectType.NewStaticLibrary; } }
			public bool IsNewDynamicLibrary { get => ProjectType == WindowsProjectType.NewDynamicLibrary; set { if (value) ProjectType = WindowsProjectType.NewDynamicLibrary; } }
			public bool IsPythonModule { get => ProjectType == WindowsProjectType.PythonModule; set { if (value) ProjectType = WindowsProjectType.PythonModule; } }
			public bool IsImport { get => ProjectType == WindowsProjectType.ImportExistingProject; set { if (value) ProjectType = WindowsProjectType.ImportExistingProject; } }

			/// <summary>
			/// The build system the user picked; the import pages depend on it, so page visibility
			/// is recomputed.
			/// </summary>
			public BuildSystemType BuildSystem
			{
				get => _BuildSystem;
				set
				{
					_BuildSystem = value;
					OnPropertyChanged(nameof(BuildSystem));
					OnPropertyChanged(nameof(IsMake));
					OnPropertyChanged(nameof(IsCMake));
					OnPropertyChanged(nameof(IsMSBuild));
					RaiseUpdatePageVisibilityEvent();
				}
			}

			public bool IsMake { get => BuildSystem == BuildSystemType.Make; set { if (value) BuildSystem = BuildSystemType.Make; } }
			public bool IsCMake { get => BuildSystem == BuildSystemType.CMake; set { if (value) BuildSystem = BuildSystemType.CMake; } }
			public bool IsMSBuild { get => BuildSystem == BuildSystemType.MSBuild; set { if (value) BuildSystem = BuildSystemType.MSBuild; } }

			/// <summary>
			/// The build system the project gets: an imported project that is no CMake project
			/// keeps its own build commands (run as a Makefile project), and the Python module
			/// templates exist only for CMake and GNU Make, so MSBuild gives CMake there.
			/// </summary>
			public BuildSystemType EffectiveBuildSystem
			{
				get
				{
					if (ProjectType == WindowsProjectType.ImportExistingProject && BuildSystem != BuildSystemType.CMake)
						return BuildSystemType.Make;
					if (ProjectType == WindowsProjectType.PythonModule && BuildSystem == BuildSystemType.MSBuild)
						return BuildSystemType.CMake;
					return BuildSystem;
				}
			}

			public bool CreateNewProject => ProjectType != WindowsProjectType.ImportExistingProject;

			public bool ImportCMake => ProjectType == WindowsProjectType.ImportExistingProject && BuildSystem == BuildSystemType.CMake;

			bool _UseNinja;
			public bool UseNinja { get => _UseNinja; set { _UseNinja = value; OnPropertyChanged(nameof(UseNinja)); } }

			bool _UseCMakeProjectSubsystem;
			public bool UseCMakeProjectSubsystem { get => _UseCMakeProjectSubsystem; set { _UseCMakeProjectSubsystem = value; OnPropertyChanged(nameof(UseCMakeProjectSubsystem)); } }

			bool _GenerateCPPFiles = true;
			public bool GenerateCPPFiles { get => _GenerateCPPFiles; set { _GenerateCPPFiles = value; OnPropertyChanged(nameof(GenerateCPPFiles)); } }

			public CLanguageStandard[] LanguageStandards { get; }

			CLanguageStandard _CLanguageStandardFlag;
			/// <summary>
			/// The language standard of the new project's sources; null keeps the compiler's default.
			/// </summary>
			public CLanguageStandard CLanguageStandardFlag { get => _CLanguageStandardFlag; set { _CLanguageStandardFlag = value; OnPropertyChanged(nameof(CLanguageStandardFlag)); } }
		}
	}
}

using BSPEngine;
using CppProjectEngine.Reconstructed;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Wizard.Linux;
using VisualGDB.Wizard.Toolchains;
using VisualGDB.WPF.Wizards.Common;
using ZalmeZa.Commands;

namespace VisualGDB.Wizard.Embedded
{
	/// <summary>
	/// The page of the classic embedded wizard that imports an existing CMake project: the WPF
	/// CMake import page (CMakeImportSourcePage: the source directory, CMake, the build
	/// directories and types, the debugged target and an existing toolchain file) as a classic
	/// wizard page.
	/// </summary>
	public class ExternalBuildControllerPage : WPFWizardPageAdapter
	{
		readonly CMakeImportSourcePage.ControllerImpl _Controller;

		public ExternalBuildControllerPage()
			: this(new CMakeImportSourcePage().Controller)
		{
		}

		ExternalBuildControllerPage(CMakeImportSourcePage.ControllerImpl controller)
			: base(controller)
		{
			_Controller = controller;
		}

		/// <summary>
		/// Sets the page up for the toolchain and the project directory; the hosts (null: this
		/// machine) are where CMake runs and the program goes.
		/// </summary>
		public void Configure(ToolchainDefinition toolchain, string projectDir, RemoteHostSettings buildHost, RemoteHostSettings deployHost, string deployDir, string mainSourceDirectory, bool useCMakeProjectSubsystem)
			=> _Controller.Initialize(toolchain, projectDir, buildHost, deployHost, deployDir, mainSourceDirectory, useCMakeProjectSubsystem);

		/// <summary>
		/// The device that a toolchain found in an existing toolchain file is tested for.
		/// </summary>
		public LoadedBSP.ConfiguredMCU TargetMCU
		{
			get => _Controller.EmbeddedMCU;
			set => _Controller.EmbeddedMCU = value;
		}

		public SourceImportMode ImportSourceMode => _Controller.SourceImportMode;
		public string ImportSourceDir => _Controller.SourceDirectory;

		/// <summary>
		/// The GCC specs of the toolchain that an existing toolchain file names; null when the
		/// project uses the selected toolchain.
		/// </summary>
		public RawGCCSpecs ToolchainInfo => _Controller.SpecsOverride;

		/// <summary>
		/// The page's CMake settings, as the imported CMake project is made from them.
		/// </summary>
		public CMakeProjectSettings CMakeSettings => _Controller.Settings;
	}
}

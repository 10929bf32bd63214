using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.WPF.Wizards.Common;
using ZalmeZa.Commands;

namespace VisualGDB.Wizard.Embedded
{
	/// <summary>
	/// The page of the classic embedded wizard that asks how an imported project with its own
	/// build is built, cleaned and debugged: the WPF build/debug import page
	/// (LocalImportBuildDebugPage) as a classic wizard page.
	/// </summary>
	public class CustomBuildCommandsPage : WPFWizardPageAdapter
	{
		readonly LocalImportBuildDebugPage.ControllerImpl _Controller;

		/// <summary>
		/// showDebugArgsAndWorkingDir: whether the page also shows the debugged program's
		/// arguments and working directory.
		/// </summary>
		public CustomBuildCommandsPage(bool showDebugArgsAndWorkingDir)
			: this(new LocalImportBuildDebugPage(showDebugArgsAndWorkingDir).Controller)
		{
		}

		CustomBuildCommandsPage(LocalImportBuildDebugPage.ControllerImpl controller)
			: base(controller)
		{
			_Controller = controller;
		}

		/// <summary>
		/// The commands start as the toolchain's make run in the imported directory.
		/// </summary>
		public void Configure(ManagedToolchain toolchain, string sourceDirectory) => _Controller.ApplyState(toolchain, sourceDirectory);

		public CommandLineAction BuildCommand => _Controller.BuildCommand;
		public CommandLineAction CleanCommand => _Controller.CleanCommand;

		/// <summary>
		/// Null when the user chose to specify it later.
		/// </summary>
		public string ExecutableToDebug => _Controller.ExecutableToDebug;
		public string BuildDirectory => _Controller.BuildDirectory;
	}
}

using System;
using Dravidor.GUI.Portable.Dialogs;
using VisualGDB.Interfaces.Plugins;
using VisualGDB.WPF.Wizards.Common;
using VisualGDB.WPF.Wizards.Windows;

namespace VisualGDB.Wizard.Custom
{
	/// <summary>
	/// The custom project wizard as the IDE's New Project dialog runs it (016 ProjectWizards.cs'
	/// CustomProjectWizard): a project that the user's own commands build. The toolchain page
	/// picks the toolchain whose GDB debugs it, the build/debug page the build and clean commands
	/// and the program to debug; the Debug and Release configurations become Makefile
	/// configurations that run those commands, with custom build settings.
	/// </summary>
	public class CustomProjectWizardImpl : ProjectWizardBase2
	{
		WizardController PrepareCustomWindow(CustomWizardState state, string projectDirectory)
		{
			state.VSProjectDirectory = projectDirectory;

			var toolchainController = new WindowsToolchainSelectionPage().Controller;
			toolchainController.ExportData += c =>
			{
				state.SelectedToolchain = toolchainController.SelectedToolchain;
			};

			var buildController = new LocalImportBuildDebugPage(true).Controller;
			buildController.ConfigurePage += c =>
			{
				buildController.ApplyState(state.SelectedToolchain, state.VSProjectDirectory);
			};
			buildController.ExportData += c =>
			{
				state.BuildCommand = buildController.BuildCommand;
				state.CleanCommand = buildController.CleanCommand;
				state.BuildDirectory = buildController.BuildDirectory;
				state.ExecutableToDebug = buildController.ExecutableToDebug;
				state.DebugArguments = buildController.DebuggedAppArgs;
				state.DebugWorkingDir = buildController.DebugWorkingDir;
			};

			return new WizardController("New Custom Project", new WizardPageController[] { toolchainController, buildController }, AppHost.GUIService, 870, 700);
		}

		CustomWizardState _State;

		public override IVCProject DoRunWizardOrThrowException(IProjectWizard2 ctx, string projectDirectory, string projectFileName)
		{
			if (!EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false))
			{
				Dialogs2.ShowError("Your edition does not support custom projects.");
				throw new OperationCanceledException();
			}

			var state = new CustomWizardState();

			// A closed or cancelled window gives a null or false result; both are treated as
			// cancellation.
			if (!PrepareCustomWindow(state, projectDirectory).TryRun().GetValueOrDefault())
				throw new OperationCanceledException();

			_State = state;
			var proj = ctx.CreateProject(projectDirectory, projectFileName, null);
			using (var creator = proj.BeginEdit(null))
			{
				SetupProject(proj, creator, (config, isDebug, configContext) => state.GenerateProjectSettings(), projectDirectory, projectFileName, null);
				ctx.Initialize(null);
			}
			return proj.VCProject;
		}

		/// <summary>
		/// The user's commands build, rebuild and clean the configuration, in place of the
		/// command-line runner that ApplyCommonSettings set.
		/// </summary>
		protected override void OnSettingsFileCreated(BuildTarget3 project, IProjectEditContext edit, IVCConfiguration configuration, VisualGDBProjectSettings2 settings)
		{
			if (configuration is IMakeConfiguration makeConfiguration)
				_State?.ApplyCommands(makeConfiguration);
		}
	}
}

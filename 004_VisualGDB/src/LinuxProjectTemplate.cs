using System;
using BSPEngine;
using Dravidor.GUI.Portable.Dialogs;
using VisualGDB;
using VisualGDB.Interfaces.Plugins;
using VisualGDB.Wizard.Linux;
using VisualGDB.WPF.Wizards.Linux;

/// <summary>
/// The Linux wizard as the IDE's New Project dialog runs it (016 ProjectWizards.cs'
/// LinuxProjectWizard): the building and debugging page chooses where the project is built
/// (a Linux machine, Windows with a cross-compiler, or WSL), with which toolchain, and where the
/// program runs; the new project gets a Makefile and make-based Debug and Release configurations
/// whose settings the Linux project subsystem loads.
/// </summary>
public class LinuxProjectTemplate : ProjectWizardBase2
{
	WizardController PrepareLinuxWindow(LinuxWizardState state, string projectDirectory)
	{
		state.VSProjectDirectory = projectDirectory;

		var targetController = new LinuxTargetPage().Controller;
		targetController.ConfigurePage += c =>
		{
			targetController.ApplyProjectType(state.ProjectType, null, null, state.VSProjectDirectory, null, null, false, false);
		};
		targetController.ExportData += c =>
		{
			state.BuildOnWindows = targetController.BuildOnWindows;
			state.UseLXSS = !state.BuildOnWindows && targetController.UseLXSS;
			if (state.BuildOnWindows)
			{
				state.SelectedToolchain = targetController.CrossToolchain;
				state.BuildHost = null;
				state.DeploymentHost = targetController.CrossDeploymentComputer;
				state.DeploymentDirectory = targetController.CrossDeploymentTarget;
				state.SkipDeploymentTests = !targetController.AutoTestSettings;
			}
			else if (state.UseLXSS)
			{
				state.SelectedToolchain = targetController.LXSSToolchain;
				state.BuildHost = targetController.SelectedWSLDistro?.GetHostSettings();
				state.DeploymentHost = null;
				state.DeploymentDirectory = null;
			}
			else
			{
				state.SelectedToolchain = targetController.RemoteToolchain;
				state.BuildHost = targetController.BuildComputer;
				// Without gdbserver the program runs and is debugged on the build machine.
				state.DeploymentHost = targetController.UseGdbserver ? targetController.DeploymentComputer : null;
				state.DeploymentDirectory = targetController.UseGdbserver ? targetController.RemoteDeploymentPath : null;
			}
			state.ToolchainTestResult = targetController.ToolchainTestResult;
		};

		return new WizardController("New Linux Project", new WizardPageController[] { targetController }, AppHost.GUIService, 870, 700);
	}

	public override IVCProject DoRunWizardOrThrowException(IProjectWizard2 ctx, string projectDirectory, string projectFileName)
	{
		if (!EditionChecker.IsAvailable(EditionChecker.Edition.Linux, false))
		{
			Dialogs2.ShowError("Your edition does not support Linux projects.");
			throw new OperationCanceledException();
		}

		var state = new LinuxWizardState();

		// A closed or cancelled window gives a null or false result; both are treated as
		// cancellation.
		if (!PrepareLinuxWindow(state, projectDirectory).TryRun().GetValueOrDefault())
			throw new OperationCanceledException();

		if (state.SelectedToolchain == null)
			throw new Exception("No toolchain selected");

		var proj = ctx.CreateProject(projectDirectory, projectFileName, null);
		using (var creator = proj.BeginEdit(null))
		{
			var buildFile = ConfigurationLocator.Get<MakeConfigurationKind>().LoadOrCreateMakefile(creator, projectDirectory, state.GetTargetFileName(projectFileName), state.MakefileTargetType, "Makefile");
			SetupProject(proj, creator, (config, isDebug, configContext) => CreateProjectSettingsFromState(state, creator, config, isDebug, buildFile), projectDirectory, projectFileName, null);
			ctx.Initialize(null);

			var toolchain = state.SelectedToolchain.Key;
			creator.SetPackageInformation(new ProjectPackageInformation() { ToolchainID = toolchain.ID, ToolchainVersion = toolchain.Version.ToString() });
		}
		return proj.VCProject;
	}

	/// <summary>
	/// The state's settings of the configuration with the build settings of the project's
	/// Makefile: the toolchain's flags, then the Debug or Release ones.
	/// </summary>
	static VisualGDBProjectSettings2 CreateProjectSettingsFromState(LinuxWizardState state, IProjectEditContext context, IMakeConfiguration config, bool isDebug, IBuildConfiguration buildFile)
	{
		var settings = state.GenerateProjectSettings(isDebug);
		var flags = ToolFlags.Default.Merge(isDebug ? DebugFlags : ReleaseFlags);
		settings.Build = buildFile.CreateBuildSettings(context, config, isDebug, state.SelectedToolchain, flags, state.ToolchainTestResult, ToolchainType.Linux, null, null, null, state.BuildHost);
		return settings;
	}
}

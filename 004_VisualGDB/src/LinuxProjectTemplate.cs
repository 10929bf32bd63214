using System;
using System.IO;
using BSPEngine;
using Dravidor.GUI.Portable.Dialogs;
using VisualGDB;
using VisualGDB.Interfaces.Plugins;
using VisualGDB.Wizard.Linux;
using VisualGDB.Wizard.Windows;
using VisualGDB.WPF.Wizards.Common;
using VisualGDB.WPF.Wizards.Controls;
using VisualGDB.WPF.Wizards.Linux;

/// <summary>
/// The Linux wizard as the IDE's New Project dialog runs it (016 ProjectWizards.cs'
/// LinuxProjectWizard): a new project or an existing one with a Makefile; the building and
/// debugging page chooses where it is built (a Linux machine, Windows with a cross-compiler, or
/// WSL), with which toolchain, and where the program runs; an import then gets its build
/// commands (and, built on Linux, how that machine reaches the sources). A new project gets a
/// Makefile; both get make-based Debug and Release configurations whose settings the Linux
/// project subsystem loads.
/// </summary>
public class LinuxProjectTemplate : ProjectWizardBase2
{
	WizardController PrepareLinuxWindow(LinuxWizardState state, string projectDirectory)
	{
		state.VSProjectDirectory = projectDirectory;

		// A new project, or an existing one with a Makefile on this computer.
		var projectTypeController = new SimpleNewProjectTypePage(CommonTools.None, "Makefile", null).Controller;
		projectTypeController.ExportData += c =>
		{
			state.ProjectType = projectTypeController.ExistingProject ? LinuxProjectType.ImportExistingProject : LinuxProjectType.NewApp;
			state.ImportedDirectory = projectTypeController.ExistingProject ? projectTypeController.ImportedProject : null;
			state.VSProjectDirectory = projectTypeController.ExistingProject && projectTypeController.RelocateImportedProject ? projectTypeController.ImportedProject : projectDirectory;
		};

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

		// An import built on Windows: the build commands run in the sources' directory.
		var crossController = new LinuxImportCrossPage().Controller;
		crossController.ConfigurePage += c =>
		{
			crossController.SetCommonSettings(state.SelectedToolchain, null, state.DeploymentHost, state.DeploymentDirectory);
			crossController.SourceDirectory = state.ImportedDirectory;
			if (crossController.BuildCommandLine == null)
				crossController.BuildCommandLine = "make";
			if (crossController.CleanCommandLine == null)
				crossController.CleanCommandLine = "make clean";
		};
		crossController.ExportData += c =>
		{
			string vsProjectDir = state.VSProjectDirectory;
			var sourceSettings = new LinuxSourceDispositionSettings();
			state.Import = crossController.ExportSettings(ref vsProjectDir, ref sourceSettings);
			state.SourceSettings = sourceSettings;
			state.VSProjectDirectory = vsProjectDir;
		};

		// An import built on a Linux machine (or in WSL): its sources are uploaded there like
		// those of a new project, and the page takes the commands that build them there.
		var remoteBuildController = new LinuxImportRemoteBuildPage().Controller;
		remoteBuildController.ConfigurePage += c =>
		{
			state.SourceSettings = state.CreateUploadedSourceSettings();
			remoteBuildController.SetCommonSettings(state.SelectedToolchain, state.BuildHost, state.SourceSettings, state.VSProjectDirectory, state.DeploymentHost, state.DeploymentDirectory);
		};
		remoteBuildController.ExportData += c =>
		{
			string vsProjectDir = state.VSProjectDirectory;
			var sourceSettings = state.SourceSettings;
			state.Import = remoteBuildController.ExportSettings(ref sourceSettings, SourceImportMode.ImportWithSubdirs, ref vsProjectDir);
			state.SourceSettings = sourceSettings;
			state.VSProjectDirectory = vsProjectDir;
		};

		var wnd = new WizardController("New Linux Project", new WizardPageController[] { projectTypeController, targetController, crossController, remoteBuildController }, AppHost.GUIService, 870, 700);
		wnd.UpdatePageVisibility += (s, e) =>
		{
			bool import = projectTypeController.ExistingProject;
			crossController.PageEnabled = import && targetController.BuildOnWindows;
			remoteBuildController.PageEnabled = import && !targetController.BuildOnWindows;
		};
		wnd.RaiseUpdatePageVisibilityEvent();
		return wnd;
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

		if (state.VSProjectDirectory != null)
			projectDirectory = state.VSProjectDirectory;

		var proj = ctx.CreateProject(projectDirectory, projectFileName, null);
		using (var creator = proj.BeginEdit(null))
		{
			IBuildConfiguration buildFile = null;
			if (state.IsImport)
			{
				// The imported sources appear in the project as the import page chose; the
				// project keeps its own build commands.
				var sourceDir = state.SourceSettings?.GetLocalSourceDirectory(projectDirectory) ?? state.ImportedDirectory;
				if (state.Import.SourceMode != SourceImportMode.DoNotImport && Directory.Exists(sourceDir))
					WindowsWizardState.ScanSources(sourceDir).MergeIntoEditableProject(creator, state.Import.SourceMode == SourceImportMode.ImportWithSubdirs, false);
			}
			else
				buildFile = ConfigurationLocator.Get<MakeConfigurationKind>().LoadOrCreateMakefile(creator, projectDirectory, state.GetTargetFileName(projectFileName), state.MakefileTargetType, "Makefile");
			SetupProject(proj, creator, (config, isDebug, configContext) => CreateProjectSettingsFromState(state, creator, config, isDebug, buildFile), projectDirectory, projectFileName, null);
			ctx.Initialize(null);

			var toolchain = state.SelectedToolchain.Key;
			creator.SetPackageInformation(new ProjectPackageInformation() { ToolchainID = toolchain.ID, ToolchainVersion = toolchain.Version.ToString() });
		}
		return proj.VCProject;
	}

	/// <summary>
	/// The state's settings of the configuration; a new project's build settings come from its
	/// Makefile: the toolchain's flags, then the Debug or Release ones.
	/// </summary>
	static VisualGDBProjectSettings2 CreateProjectSettingsFromState(LinuxWizardState state, IProjectEditContext context, IMakeConfiguration config, bool isDebug, IBuildConfiguration buildFile)
	{
		var settings = state.GenerateProjectSettings(isDebug);
		if (buildFile == null)
			return settings;
		var flags = ToolFlags.Default.Merge(isDebug ? DebugFlags : ReleaseFlags);
		settings.Build = buildFile.CreateBuildSettings(context, config, isDebug, state.SelectedToolchain, flags, state.ToolchainTestResult, ToolchainType.Linux, null, null, null, state.BuildHost);
		return settings;
	}
}

/*
 * Runs a six-page wizard for MinGW/Cygwin Windows projects and then creates the project from the
 * collected choices. Every page controller shares one WindowsWizardState: ConfigurePage handlers
 * read values that earlier pages exported, and ExportData handlers write the page's values back.
 * Page order therefore matters, since the toolchain page reads the build system chosen on the
 * project-type page and the import pages read the selected toolchain. Once the wizard finishes,
 * the state either becomes a standalone .vgdbcmake project or a Visual Studio project whose
 * per-configuration settings come from the state and a reference build file (Makefile, CMake or
 * none).
 */
using System;
using System.IO;
using System.Linq;
using BSPEngine;
using Dravidor.GUI.Portable.Dialogs;
using VisualGDB;
using VisualGDB.Interfaces.Plugins;
using VisualGDB.Wizard;
using VisualGDB.Wizard.Windows;
using VisualGDB.WPF.Wizards.Common;
using VisualGDB.WPF.Wizards.Windows;
using VisualGDB.Wizard.Toolchains;
using VisualGDB.Wizard.Linux;
using VirtualDirRecord = GalleRio.VirtualDirRecord;

public class MinGwProjectWizard : ProjectWizardBase2
{
	/// <summary>
	/// Wires the page controllers to the shared state and returns the wizard without running it;
	/// the caller runs it and reads the results back from the state.
	/// </summary>
	WizardController PrepareWindowsWindow(WindowsWizardState state, string projectName, string vsProjectDirectory)
	{
		state.VSProjectDirectory = vsProjectDirectory;

		var projectTypeController = new WindowsProjectTypePage().Controller;
		projectTypeController.ImportData += (pc) =>
		{
			projectTypeController.ProjectType = state.ProjectType;
		};
		projectTypeController.ExportData += (pc) =>
		{
			state.ProjectType = projectTypeController.ProjectType;
			state.UseNinja = projectTypeController.UseNinja;
			state.GenerateCPPFiles = projectTypeController.GenerateCPPFiles;
			state.BuildSubsystem = projectTypeController.EffectiveBuildSystem;
			// The CMake project subsystem flag is kept only when CMake is the effective build
			// system, so a checkbox left set while another build system is chosen has no effect.
			state.UseCMakeProjectSubsystem = (projectTypeController.EffectiveBuildSystem == WindowsProjectTypePage.BuildSystemType.CMake) && projectTypeController.UseCMakeProjectSubsystem;
			state.CLanguageStandardFlags = projectTypeController.CLanguageStandardFlag;
		};

		var toolchainController = new WindowsToolchainSelectionPage().Controller;
		toolchainController.ConfigurePage += c =>
		{
			IToolchainValidator helper = null;
			// A validator is supplied only for CMake; the second argument is true only for
			// MSBuild, so Make gets neither.
			if (state.BuildSubsystem == WindowsProjectTypePage.BuildSystemType.CMake)
				helper = new CMakeProjectProvider.CMakeConfigurationPage(null, state.UseCMakeProjectSubsystem);
			toolchainController.SetBuildHelper(helper, state.BuildSubsystem == WindowsProjectTypePage.BuildSystemType.MSBuild);
			toolchainController.LanguageStandard = state.CLanguageStandardFlags;
		};
		toolchainController.ExportData += c =>
		{
			state.SelectedToolchain = toolchainController.SelectedToolchain;
			state.ToolchainTestResult = toolchainController.ToolchainTestResult;
			state.ExternalBuildSettings = toolchainController.BuildSubsystemSettings;
		};

		var pythonController = new PythonWizardPage().Controller;
		pythonController.ConfigurePage += c =>
		{					
			// Uses the toolchain exported by the toolchain page, which comes before this page in
			// the page array.
			pythonController.SetGlobalSettings(null, state.SelectedToolchain, true);
		};
		pythonController.ExportData += c =>
		{
			state.PythonSettings = pythonController.Settings;
		};
		var localSourceController = new LocalSourceImportPage().Controller;
		localSourceController.ExportData += c =>
		{
			state.Import.SourceLinkMode = localSourceController.SourceLinkMode;
			state.Import.SourceDir = localSourceController.SourceRootDirectory;
		};

		var localBuildController = new LocalImportBuildDebugPage(true).Controller;
		localBuildController.ConfigurePage += c =>
		{
			localBuildController.ApplyState(state.SelectedToolchain, state.Import.SourceDir);
		};
		localBuildController.ExportData += c =>
		{
			state.Import.BuildCommand = localBuildController.BuildCommand;
			state.Import.CleanCommand = localBuildController.CleanCommand;
			state.Import.ExecutableToDebug = localBuildController.ExecutableToDebug;
			state.Import.BuildDirectory = localBuildController.BuildDirectory;
			// Clearing CMake settings makes GetReferenceBuildFile return null for a plain local
			// import, because it builds a CMakeProjectProvider only when Import.CMake is set.
			state.Import.CMake = null;
			state.DebugArguments = localBuildController.DebuggedAppArgs;
			state.DebugWorkingDir = localBuildController.DebugWorkingDir;
		};

		var cmakeController = new CMakeImportSourcePage().Controller;
		cmakeController.ConfigurePage += c =>
		{
			// Dereferences SelectedToolchain, so this page relies on the toolchain page having
			// exported a toolchain first.
			cmakeController.Initialize(state.SelectedToolchain.ComputedToolchain, state.VSProjectDirectory, null, null, null, null, state.UseCMakeProjectSubsystem);
		};
		cmakeController.ExportData += c =>
		{
			state.Import.SourceLinkMode = cmakeController.SourceImportMode;
			state.Import.SourceDir = cmakeController.SourceRootDirectory;
			state.Import.CMake = cmakeController.Settings;
			// A specs override from the CMake page replaces the tested specs, and
			// FinishWizardState later maps include directories from them.
			if (state.ToolchainTestResult != null && cmakeController.SpecsOverride != null)
				state.ToolchainTestResult.RawSpecs = cmakeController.SpecsOverride;
		};

		var wnd = new WizardController("New MinGW/Cygwin Project", new WizardPageController[] { projectTypeController, toolchainController, pythonController, localSourceController, localBuildController, cmakeController }, AppHost.GUIService, 870, 700);
		wnd.WizardFinishing += (s, e) =>
		{
			FinishWizardState(ref state, projectName);
		};
		// Example: choosing a new project disables both local import pages; choosing a CMake
		// import enables only the CMake page; the Python page shows only for the PythonModule
		// project type.
		wnd.UpdatePageVisibility += (s, e) =>
		{
			localSourceController.PageEnabled = !projectTypeController.CreateNewProject && !projectTypeController.ImportCMake;
			localBuildController.PageEnabled = !projectTypeController.CreateNewProject && !projectTypeController.ImportCMake;
			cmakeController.PageEnabled = projectTypeController.ImportCMake;
			pythonController.PageEnabled = projectTypeController.ProjectType == WindowsProjectType.PythonModule;
		};
		// Evaluates page visibility once before the wizard is shown, so the first display already
		// matches the default project type.
		wnd.RaiseUpdatePageVisibilityEvent();
		return wnd;
	}

	/// <summary>
	/// Completes the state when the wizard finishes: picks a template for new projects, clears
	/// debug settings, and maps include directories from the toolchain specs.
	/// </summary>
	void FinishWizardState(ref WindowsWizardState state, string projectName)
	{
		// A template chosen earlier is kept. With CMake as the build system, the template's build
		// system is forced to CMake so GetReferenceBuildFile takes the CMake branch.
		if (state.IsNewProject && state.NewProjectTemplate == null)
		{
			state.NewProjectTemplate = GetTemplateForNewProject(state, projectName);
			if (state.BuildSubsystem == WindowsProjectTypePage.BuildSystemType.CMake && state.NewProjectTemplate != null)
				state.NewProjectTemplate.BuildSystem = ExternalBuildSystemType.CMake;
		}

		if (state.IsNewProject)
		{
			state.DebugArguments = "";
			state.DebugWorkingDir = "";
		}

		// Include directories are mapped only when a toolchain test produced raw specs.
		if (state.ToolchainTestResult != null && state.ToolchainTestResult.RawSpecs != null)
			state.MappedIncludeDirs = ToolchainDefinition.MapDetectedIncludeDirs(state.SelectedToolchain.ComputedToolchain.SourceDirMapping, state.ToolchainTestResult.RawSpecs, null, null);
	}

	/// <summary>
	/// Returns the first matching template in the instantiator's order, or null when nothing
	/// matches or the project type is not handled here. Example: NewApp with GenerateCPPFiles false
	/// picks the first app template whose name contains "Plain C" and has no Python script.
	/// </summary>
	private ProjectTemplate GetTemplateForNewProject(WindowsWizardState state, string projectName)
	{
		var templateSet = new TemplateInstantiator(projectName);

		if (state.ProjectType == WindowsProjectType.NewApp)
		{
			if (state.GenerateCPPFiles)
			{
				foreach (var tpl in templateSet.Templates)
					if (tpl.App && tpl.Name.Contains("C++") && tpl.MainPythonScript == null)
						return templateSet.GetTemplate(tpl);
			}
			else
			{
				foreach (var tpl in templateSet.Templates)
					if (tpl.App && tpl.Name.Contains("Plain C") && tpl.MainPythonScript == null)
						return templateSet.GetTemplate(tpl);
			}
		}
		else if (state.ProjectType == WindowsProjectType.NewDynamicLibrary)
		{
			foreach (var tpl in templateSet.Templates)
				if (tpl.DynamicLib && tpl.MainPythonScript == null)
					return templateSet.GetTemplate(tpl);
		}
		else if (state.ProjectType == WindowsProjectType.NewStaticLibrary)
		{
			foreach (var tpl in templateSet.Templates)
				if (tpl.StaticLib && tpl.MainPythonScript == null)
					return templateSet.GetTemplate(tpl);
		}
		else if (state.ProjectType == WindowsProjectType.PythonModule)
		{
			foreach (var tpl in templateSet.Templates)
				if (tpl.MainPythonScript != null && tpl.Name.Contains(state.BuildSubsystem != WindowsProjectTypePage.BuildSystemType.Make ? "(CMake)" : "(GNU Make)"))
					return templateSet.GetTemplate(tpl);
		}
		return null;
	}

	/// <summary>
	/// Cancellation and unsupported editions are both reported by throwing
	/// OperationCanceledException.
	/// </summary>
	public override IVCProject DoRunWizardOrThrowException(IProjectWizard2 ctx, string projectDirectory, string projectFileName)
	{
		if (!EditionChecker.IsAvailable(EditionChecker.Edition.WindowsProjects, false))
		{
			Dialogs2.ShowError("Your edition of VisualGDB does not support Windows projects.");
			throw new OperationCanceledException();
		}

		var state = new WindowsWizardState();

		// A null result from TryRun counts as cancel, the same as false.
		if (!PrepareWindowsWindow(state, projectFileName, projectDirectory).TryRun().GetValueOrDefault())
		{
			Telemetry.ReportEvent("wcancel");
			throw new OperationCanceledException();
		}

		Telemetry.ReportEvent("cwin32");

		// A directory chosen in the wizard replaces the directory passed in by the host.
		if (state.VSProjectDirectory != null)
			projectDirectory = state.VSProjectDirectory;

		// The CMake project subsystem writes its own .vgdbcmake file and opens it directly, so no
		// VC project is created and null is returned.
		if (state.UseCMakeProjectSubsystem)
		{
			Directory.CreateDirectory(projectDirectory);
			string fileName = Path.Combine(projectDirectory, projectFileName + ".vgdbcmake");

			using (var creator = new CMakeProjectWriter(fileName, null))
			{
				var referenceBuildFile = GetReferenceBuildFile(state, creator, projectDirectory, projectFileName);
				var settings = CreateProjectSettingsFromState(state, creator, null, true, projectDirectory, projectFileName, referenceBuildFile);
				settings.SaveAsOrThrow(fileName, true);

				ctx.Initialize(null);
				ctx.FindProject(settings.SavedFileName);
				AppHost.ActionRunner.ActiveSession.TryStartOpening(settings.SavedFileName);
			}
			return null;
		}

		// Otherwise a Visual Studio project is created and filled from the state.
		var proj = ctx.CreateProject(projectDirectory, projectFileName, null);
		SetupProject(ctx, state, proj, projectDirectory, projectFileName);
		return proj.VCProject;
	}

	/// <summary>
	/// Adds sources and build files through the edit context, then configures either MSBuild or an
	/// external build.
	/// </summary>
	private void SetupProject(IProjectWizard2 ctx, WindowsWizardState state, BuildTarget3 proj, string projectDirectory, string projectFileName)
	{
		using (var creator = proj.BeginEdit(null))
		{
			var referenceBuildFile = GetReferenceBuildFile(state, creator, projectDirectory, projectFileName);

			// Settings are produced per configuration through this delegate, so each configuration
			// gets debug or release flags from CreateProjectSettingsFromState.
			SetupProject(proj, creator, (config, isDebug, configContext) => CreateProjectSettingsFromState(state, creator, config, isDebug, projectDirectory, projectFileName, referenceBuildFile), projectDirectory, projectFileName, state.IntelliSenseSetup);
			ctx.Initialize(null);

			var selectedToolchain = state.SelectedToolchain.Key;
			// The MSBuild branch returns early, so toolchain package information is recorded only
			// for external build systems.
			if(state.BuildSubsystem == WindowsProjectTypePage.BuildSystemType.MSBuild)
			{
				var replacements = new BuildConfigurationOptions()
				{
					Updater = new MSBuildSubsystem.ConfigurationUpdater(state.SelectedToolchain, CommandRunner2.CreateLocal(), null, new BuildLogSink(), false, false) { RenameTarget = true },
					LanguageStandard = state.CLanguageStandardFlags?.MSBuildOption,
				};
				SetupMSBuild(proj, creator, (vcConfig, isDebug) => CreateProjectSettingsFromState(state, creator, null, isDebug, projectDirectory, projectFileName, referenceBuildFile), ctx, replacements, true, new ProjectEntry[0]);
				return;
			}
			creator.SetPackageInformation(new ProjectPackageInformation() { ToolchainID = selectedToolchain.ID, ToolchainVersion = selectedToolchain.Version.ToString() });
		}
	}

	/// <summary>
	/// Creates or imports the project's sources and returns the build file that the
	/// per-configuration settings are generated from. Null means MSBuild, or an import without
	/// CMake settings.
	/// </summary>
	private IBuildConfiguration GetReferenceBuildFile(WindowsWizardState state, IProjectEditContext context, string projectDirectory, string projectFileName)
	{
		if (state.SelectedToolchain == null)
			throw new Exception("No toolchain selected");

		if (!state.IsNewProject)
		{
			// Imported files are merged only when an edit context exists; subdirectory import also
			// pulls the build file into project items.
			if (state.Import.SourceLinkMode != SourceImportMode.DoNotImport && state.AllSourceFiles != null)
			{
				var importBuildFileIntoItems = state.Import.SourceLinkMode == SourceImportMode.ImportWithSubdirs;
				if(context != null)
					state.AllSourceFiles.MergeIntoEditableProject(context, importBuildFileIntoItems, false);
			}
			return state.Import.CMake != null ? new CMakeProjectProvider(state.Import.SourceDir, state.Import.CMake, null, false) : null;
		}

		var vcProjectName = Path.GetFileNameWithoutExtension(projectFileName);

		if (state.NewProjectTemplate != null)
		{
			try
			{
				var templateSet = new TemplateInstantiator(vcProjectName);
				// Template sources are written into VSProjectDirectory. Errors are shown to the
				// user and swallowed, so project creation still continues.
				var existingVirtualDir = new VirtualDirRecord();
				templateSet.CreateTemplateSource(state.VSProjectDirectory, state.NewProjectTemplate, existingVirtualDir);
				if (context != null)
					existingVirtualDir.MergeIntoEditableProject(context, true, false);
			}
			catch (Exception ex)
			{
				Dialogs2.ShowException(ex);
			}
		}

		// MSBuild needs no reference build file; the template sources above are still created
		// first.
		if (state.BuildSubsystem == WindowsProjectTypePage.BuildSystemType.MSBuild)
			return null;

		// With no template, a Makefile is loaded or created by default.
		if (state.NewProjectTemplate == null || state.NewProjectTemplate.BuildSystem == ExternalBuildSystemType.Make)
		{
			return ConfigurationLocator.Get<MakeConfigurationKind>().LoadOrCreateMakefile(context, state.VSProjectDirectory, projectFileName + state.ProjectOutputExtension, state.MakefileTargetType, "Makefile");
		}
		else if (state.NewProjectTemplate.BuildSystem == ExternalBuildSystemType.CMake)
		{
			return CMakeConfigurationFactory.CreateProject(context, state.VSProjectDirectory, projectFileName, state.MakefileTargetType, state.ExtraFlags, state.EffectiveNinjaPath, CMakeConfigurationFactory.CMakeGeneratorKind.DontOverride);
		}
		else
			return null;
	}

	/// <summary>
	/// Builds the settings for one configuration. For non-MSBuild projects with a reference build
	/// file, the build settings come from default flags, then debug or release flags, then the
	/// state's extra flags, merged in that order.
	/// </summary>
	private VisualGDBProjectSettings2 CreateProjectSettingsFromState(WindowsWizardState state, IProjectEditContext context, IMakeConfiguration config, bool isDebug, string projectDirectory, string projectFileName, IBuildConfiguration referenceBuildFile)
	{
		var settings = state.GenerateProjectSettings(isDebug, projectDirectory, projectFileName);
		if(referenceBuildFile != null && state.BuildSubsystem != WindowsProjectTypePage.BuildSystemType.MSBuild)
		{
			var flags = ToolFlags.Default.Merge(isDebug ? ProjectWizardBase2.DebugFlags : ProjectWizardBase2.ReleaseFlags);
			flags = flags.Merge(state.ExtraFlags);
			settings.Build = referenceBuildFile.CreateBuildSettings(context, config, isDebug, state.SelectedToolchain, flags, state.ToolchainTestResult, ToolchainType.Windows, state.ExternalBuildSettings, null, null, null);
		}
		return settings;
	}

}

using System;
using System.Collections.Generic;
using System.IO;
using Dravidor.GUI.Portable.Dialogs;
using GardaTec.Abstractions;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.ExternalProjectSubsystems.Embedded.mbed;
using VisualGDB.GUI.Portable.Wizards;
using VisualGDB.WPF.Wizards.Common;
using VisualGDB.Wizard.Common;
using VisualGDB.WPF.Wizards.Embedded;
using CommonTools = VisualGDB.WPF.Wizards.Controls.CommonTools;

/// <summary>
/// The mbed project wizard (the IDE's MbedProjectWizard runs it): a new mbed program with an
/// empty main.cpp that builds with a shared mbed OS checkout, or an imported mbed program (a
/// folder with mbed-os.lib), with one configuration set for the chosen target (the project that
/// MbedProjectSubsystem opens).
/// </summary>
public class MbedProjectTemplate : ProjectWizardBase3<MbedWizardState>
{
	public override string Name => "mbed Project";

	public override string DefaultProjectName => "MbedProject";

	protected override VisualGDBProjectSettings2 CreateProjectSettings(MbedWizardState input, string projectName)
	{
		// A new program starts with an empty main file; an imported one keeps its sources.
		if (input.Kind != ProjectImportType.ImportAsSourceTree)
		{
			string mainFile = Path.Combine(input.VSProjectDirectory, "main.cpp");
			if (!File.Exists(mainFile))
				File.WriteAllText(mainFile, "#include \"mbed.h\"\n\nint main()\n{\n\t//TODO: add your logic here\n\tfor (;;)\n\t{\n\t}\n}\n");
		}

		return new VisualGDBProjectSettings2
		{
			Project = new MbedProjectSubsystemSettings
			{
				ProjectModeSettings = new MbedProjectModeSettings { ProjectGUID = Guid.NewGuid() },
				SourceDirectory = input.RelativeDirectory,
			},

			Build = new MbedBuildSubsystemSettings
			{
				ToolchainID = input.Toolchain.Key,
				SharedCheckout = input.SharedCheckout,
			},

			Debug = new EmbeddedDebugSubsystemSettings(),

			Configurations = new List<VisualGDBConfiguration>
			{
				new VisualGDBConfiguration
				{
					PlatformName = MbedProjectSubsystem.SanitizePlatformName(input.Target),
					ProjectSettingsExtension = new MbedProjectSubsystemSettingsExtension(),
					BuildSettingsExtension = new MbedBuildSubsystemSettingsExtension { MCUName = input.Target },
					DebugSettingsOverride = new EmbeddedDebugSubsystemSettings(),
				},
			},
		};
	}

	protected override bool? CollectUserInput(MbedWizardState state, IProjectWizardHost host)
	{
		var projectTypeController = new SimpleNewProjectTypePage(CommonTools.Git, "mbed-os.lib", null).Controller;
		string projectDirectory = state.VSProjectDirectory;
		projectTypeController.ExportData += page => projectTypeController.Export(state, projectDirectory);

		var targets = new MbedTargetList();
		var checkoutSelector = new MbedOSSelector { SettingNameColumnGroup = "SettingNameColumn" };
		// The targets follow the checkout: the shared one when given, else the imported program's.
		checkoutSelector.CheckoutChanged += (s, a) => targets.LoadTargets(state.Kind == ProjectImportType.ImportAsSourceTree ? state.AlternateDirectory : null, checkoutSelector.SharedCheckout);

		var toolchainController = new ToolchainAndPlatformPage().Controller;
		toolchainController.ConfigurePage += page =>
		{
			toolchainController.Targets = targets;
			toolchainController.SDKSelector = checkoutSelector;
			// The project type page exported first, so an import's folder is known here.
			checkoutSelector.ProgramCheckout = state.Kind == ProjectImportType.ImportAsSourceTree ? Path.Combine(state.AlternateDirectory, "mbed-os") : null;
		};
		toolchainController.ExportData += page =>
		{
			state.Toolchain = toolchainController.ManagedToolchain;
			state.SharedCheckout = checkoutSelector.SharedCheckout;
			state.Target = toolchainController.SelectedTarget?.BoardName;
		};

		var wizard = new WizardController("New mbed Project", new WizardPageController[] { projectTypeController, toolchainController }, host.GUIService, 870, 700);
		return wizard.TryRun();
	}
}

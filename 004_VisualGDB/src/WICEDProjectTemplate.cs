using System;
using System.IO;
using Dravidor.GUI.Portable.Dialogs;
using GardaTec.Abstractions;
using VisualGDB;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.ExternalProjectSubsystems.Embedded.WICED;
using VisualGDB.GUI.Portable.Wizards;
using VisualGDB.WPF.Wizards.Common;
using VisualGDB.WPF.Wizards.Embedded;

/// <summary>
/// The WICED project wizard (the IDE's WICEDProjectWizard runs it): a new application in the apps
/// folder of the chosen WICED SDK (its folder.mk names the sources, as WicedProject reads it),
/// built for the chosen platform (the project that WicedProject opens, built by
/// WicedBuildSubsystem).
/// </summary>
public class WICEDProjectTemplate : ProjectWizardBase3<WicedWizardState>
{
	public override string Name => "WICED Project";

	public override string DefaultProjectName => "WicedProject";

	protected override VisualGDBProjectSettings2 CreateProjectSettings(WicedWizardState input, string projectDir)
	{
		// The application's makefile is named after its folder; an existing one is kept.
		string name = Path.GetFileName(projectDir.TrimEnd('\\', '/'));
		string makefile = Path.Combine(projectDir, name + ".mk");
		if (!File.Exists(makefile))
		{
			File.WriteAllText(makefile, "NAME := App_" + name + "\n\n$(NAME)_SOURCES := " + name + ".c\n");
			string mainFile = Path.Combine(projectDir, name + ".c");
			if (!File.Exists(mainFile))
				File.WriteAllText(mainFile, "#include \"wiced.h\"\n\nvoid application_start()\n{\n\twiced_init();\n\t//TODO: add your logic here\n}\n");
		}

		return new VisualGDBProjectSettings2
		{
			Project = new WICEDProjectSubsystemSettings
			{
				ProjectModeSettings = new WICEDProjectModeSettings { ProjectGUID = Guid.NewGuid() },
			},

			Build = new WICEDBuildSubsystemSettings
			{
				ToolchainID = input.Toolchain.Key,
				SDKDirectory = input.SDKDirectory,
			},

			Debug = new EmbeddedDebugSubsystemSettings(),

			Configurations = WicedBuildSubsystem.CreateConfigurations(input.Platform),
		};
	}

	/// <summary>
	/// One page: the SDK, the platform (from the SDK's platforms folder) and the toolchain. The
	/// project goes to the SDK's apps folder, where the SDK's make finds the application.
	/// </summary>
	protected override bool? CollectUserInput(WicedWizardState state, IProjectWizardHost host)
	{
		var platforms = new WicedPlatformList();
		var sdkSelector = new WicedSDKSelector { SettingNameColumnGroup = "SettingNameColumn" };
		sdkSelector.SDKChanged += (s, a) => platforms.LoadPlatforms(sdkSelector.SDKDirectory);

		var toolchainController = new ToolchainAndPlatformPage().Controller;
		toolchainController.ConfigurePage += page =>
		{
			toolchainController.Targets = platforms;
			toolchainController.SDKSelector = sdkSelector;
			platforms.LoadPlatforms(sdkSelector.SDKDirectory);
		};
		toolchainController.ExportData += page =>
		{
			state.Toolchain = toolchainController.ManagedToolchain;
			state.SDKDirectory = sdkSelector.SDKDirectory;
			state.Platform = toolchainController.SelectedTarget?.BoardName;
			state.VSProjectDirectory = Path.Combine(state.SDKDirectory, "apps", state.ProjectName);
		};

		var wizard = new WizardController("New WICED Project", new WizardPageController[] { toolchainController }, host.GUIService, 870, 700);
		return wizard.TryRun();
	}
}

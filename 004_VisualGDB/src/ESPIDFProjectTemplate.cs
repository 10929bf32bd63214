using System;
using System.Collections.Generic;
using Dravidor.GUI.Portable.Dialogs;
using GardaTec.Abstractions;
using VisualGDB;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF;
using VisualGDB.GUI.Portable.Wizards;
using VisualGDB.WPF.Wizards.Common;
using VisualGDB.WPF.Wizards.Embedded;
using CommonTools = VisualGDB.WPF.Wizards.Controls.CommonTools;

/// <summary>
/// The ESP-IDF project wizard (the IDE's ESPIDFProjectWizard runs it): a new project from an
/// example of the chosen ESP-IDF checkout, or an imported ESP-IDF project, built for the chosen
/// chip (a CMake project whose project mode carries the ESP-IDF extension).
/// </summary>
public class ESPIDFProjectTemplate : ProjectWizardBase3<ESPIDFWizardState>
{
	public override string Name => "ESP-IDF Project";

	public override string DefaultProjectName => "EspIdfProject";

	protected override VisualGDBProjectSettings2 CreateProjectSettings(ESPIDFWizardState input, string projectName)
	{
		// A new project is a copy of the chosen example; an imported one keeps its sources where
		// they are (RelativeSourceDirectory).
		if (input.ExampleDirectory != null)
			Cleaner.CopyDirectoryTree(input.ExampleDirectory, input.VSProjectDirectory, null);

		return new VisualGDBProjectSettings2
		{
			Project = new ESPIDFProjectSubsystemSettings(),

			Build = new CMakeBuildSubsystemSettings
			{
				ToolchainID = input.Toolchain.Key,
				RelativeSourceDirectory = input.RelativeDirectory,
				MakeCommandTemplate = new ZalmeZa.Commands.CommandLineAction { Command = "$(ToolchainNinja)", WorkingDirectory = "$(BuildDir)" },
				CMakeCommand = new ZalmeZa.Commands.CommandLineAction { Command = "$(DRAVIDOR_CMAKE_PATH)" },
				BinaryDirectory = CMakeProject.DefaultBuildDirectory,
				CMakeMakefileType = "Ninja",
				ProjectModeSettings = new CMakeBuildSubsystemSettings.CMakeProjectModeSettings
				{
					ProjectGUID = Guid.NewGuid(),
					ESPIDFExtension = new CMakeBuildSubsystemSettings.ESPIDFSettings
					{
						IDFCheckout = input.Checkout,
						IDFTarget = input.IDFTarget,
					},
				},
			},

			Debug = new EmbeddedDebugSubsystemSettings(),

			Configurations = new List<VisualGDBConfiguration>
			{
				new VisualGDBConfiguration { Name = "Debug", MergeableBuildSettingsExtension = new MergeableCMakeBuildSubsystemSettingsExtension { BuildTypeOverride = "DEBUG" } },
				new VisualGDBConfiguration { Name = "Release", MergeableBuildSettingsExtension = new MergeableCMakeBuildSubsystemSettingsExtension { BuildTypeOverride = "RELEASE" } },
			},
		};
	}

	protected override bool? CollectUserInput(ESPIDFWizardState state, IProjectWizardHost host)
	{
		var projectTypeController = new SimpleNewProjectTypePage(CommonTools.Git | CommonTools.CMake, "CMakeLists.txt", null).Controller;
		string projectDirectory = state.VSProjectDirectory;
		projectTypeController.ExportData += page => projectTypeController.Export(state, projectDirectory);

		var targets = new ESPIDFTargetList();
		var checkoutSelector = new IDFCheckoutSelector { SettingNameColumnGroup = "SettingNameColumn" };
		// The chip list follows the checkout chosen on the same page.
		checkoutSelector.CheckoutChanged += (s, a) => targets.LoadTargets(checkoutSelector.CheckoutDirectory);

		var toolchainController = new ToolchainAndPlatformPage().Controller;
		toolchainController.ConfigurePage += page =>
		{
			toolchainController.Targets = targets;
			toolchainController.SDKSelector = checkoutSelector;
			targets.LoadTargets(checkoutSelector.CheckoutDirectory);
		};
		toolchainController.ExportData += page =>
		{
			state.Toolchain = toolchainController.ManagedToolchain;
			state.Checkout = checkoutSelector.SelectedCheckout;
			state.CheckoutDirectory = checkoutSelector.CheckoutDirectory;
			state.IDFTarget = toolchainController.SelectedTarget?.BoardName;
		};

		var sampleController = new GenericSampleSelectionPage().Controller;
		// The examples are those of the checkout that the toolchain page exported.
		sampleController.ConfigurePage += page => sampleController.LoadSamples(new ESPIDFSampleList(state.CheckoutDirectory), true);
		sampleController.ExportData += page => state.ExampleDirectory = projectTypeController.NewProject ? sampleController.SelectedSampleObject?.Directory : null;

		var wizard = new WizardController("New ESP-IDF Project", new WizardPageController[] { projectTypeController, toolchainController, sampleController }, host.GUIService, 870, 700);
		// The example page is only shown when a new project is being created.
		wizard.UpdatePageVisibility += (s, a) => sampleController.PageEnabled = projectTypeController.NewProject;
		wizard.RaiseUpdatePageVisibilityEvent();

		return wizard.TryRun();
	}
}

using System;
using System.Collections.Generic;
using System.IO;
using Dravidor.GUI.Portable.Dialogs;
using GardaTec.Abstractions;
using VisualGDB;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.GUI.Portable.Wizards;
using VisualGDB.Integration.RaspberryPi.Project;
using VisualGDB.Integration.RaspberryPi.Subsystems;
using VisualGDB.Integration.RaspberryPi.Tools;
using VisualGDB.WPF.Wizards.Common;
using VisualGDB.WPF.Wizards.Embedded;
using CommonTools = VisualGDB.WPF.Wizards.Controls.CommonTools;

/// <summary>
/// The Raspberry Pi Pico project wizard (the IDE's RaspberryPiPicoProjectWizard runs it): a new
/// project from an example of the chosen Pico SDK, or an imported CMake project, built with the
/// SDK for the chosen board (a CMake project whose project mode carries PicoSDKSettingsExtension).
/// </summary>
public class RaspberryPiPicoProjectTemplate : ProjectWizardBase3<RaspberryPiPicoWizardState>
{
	public override string Name => "Raspberry Pi Pico Project";

	public override string DefaultProjectName => "PicoProject";

	protected override VisualGDBProjectSettings2 CreateProjectSettings(RaspberryPiPicoWizardState input, string projectName)
	{
		// A new project is the chosen example, copied and made a project of its own; an imported
		// one keeps its sources where they are (RelativeSourceDirectory).
		if (input.ExampleDirectory != null)
			CMakeConfigurator.CopyWithRenaming(PicoSDKRules.Instance, input.ExampleDirectory, input.VSProjectDirectory, input.SDKDirectory, input.ProjectName);

		return new VisualGDBProjectSettings2
		{
			Project = new PicoSDKProjectSubsystemSettings(),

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
					Extension = new PicoSDKSettingsExtension
					{
						SDK = input.SDK,
						Configuration = new PicoSDKConfiguration { Board = input.Board },
						PicoPlatform = input.PicoPlatform,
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

	protected override bool? CollectUserInput(RaspberryPiPicoWizardState state, IProjectWizardHost host)
	{
		var projectTypeController = new SimpleNewProjectTypePage(CommonTools.Git | CommonTools.CMake, "CMakeLists.txt", null).Controller;
		string projectDirectory = state.VSProjectDirectory;
		projectTypeController.ExportData += page => projectTypeController.Export(state, projectDirectory);

		var boards = new PicoBoardList();
		var sdkSelector = new PicoSDKSelector { SettingNameColumnGroup = "SettingNameColumn" };
		// The board list follows the SDK chosen on the same page.
		sdkSelector.SDKChanged += (s, a) => boards.LoadBoards(sdkSelector.SelectedSDK?.Directory);

		var toolchainController = new ToolchainAndPlatformPage().Controller;
		toolchainController.ConfigurePage += page =>
		{
			toolchainController.Targets = boards;
			toolchainController.SDKSelector = sdkSelector;
			boards.LoadBoards(sdkSelector.SelectedSDK?.Directory);
		};
		toolchainController.ExportData += page =>
		{
			state.Toolchain = toolchainController.ManagedToolchain;
			state.SDK = sdkSelector.SelectedSDK?.Reference ?? default(PicoSDKReference);
			state.SDKDirectory = sdkSelector.SelectedSDK?.Directory;
			state.Board = toolchainController.SelectedTarget?.BoardName;
			state.PicoPlatform = (toolchainController.SelectedTarget as PicoBoardList.BoardTarget)?.Platform;
		};

		var sampleController = new GenericSampleSelectionPage().Controller;
		// The examples are those of the SDK that the toolchain page exported.
		sampleController.ConfigurePage += page => sampleController.LoadSamples(new PicoSampleList(state.SDKDirectory), true);
		sampleController.ExportData += page => state.ExampleDirectory = projectTypeController.NewProject ? sampleController.SelectedSampleObject?.Directory : null;

		var wizard = new WizardController("New Raspberry Pi Pico Project", new WizardPageController[] { projectTypeController, toolchainController, sampleController }, host.GUIService, 870, 700);
		// The example page is only shown when a new project is being created.
		wizard.UpdatePageVisibility += (s, a) => sampleController.PageEnabled = projectTypeController.NewProject;
		wizard.RaiseUpdatePageVisibilityEvent();

		return wizard.TryRun();
	}
}

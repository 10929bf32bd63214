/*
 * Builds a wizard for creating an nRF Connect CMake project, then turns the collected answers into
 * VisualGDB project settings. CollectUserInput chains four pages: project type, toolchain and
 * board with SDK selection, sample, and debug method. Each page exports its choices into the
 * shared NrfWizardPageData object. Later pages read values that earlier pages exported, so the
 * page order matters. CreateProjectSettings reads that data back. It may copy the chosen sample
 * into the project directory, then builds Ninja-based CMake settings with a board configuration
 * plus Debug and Release, and patches CMakeLists.txt when tracing is enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Dravidor.GUI.Portable.Dialogs;
using GardaTec.Abstractions;
using VisualGDB;
using VisualGDB.GUI.Portable.Wizards;
using VisualGDB.GUI.Portable.Wizards.Embedded;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.ExternalProjectSubsystems.Embedded.NRFConnect;
using VisualGDB.GUI.Portable.Embedded.Models;
using VisualGDB.Common_GUI.WPF.Embedded;
using VisualGDB.WPF.Wizards.Common;
using VisualGDB.WPF.Wizards.Embedded;
using CommonTools = VisualGDB.WPF.Wizards.Controls.CommonTools;
using BSPEngine;

public class NRFConnectProjectTemplate : ProjectWizardBase3<NrfWizardPageData>
{
	protected override VisualGDB.VisualGDBProjectSettings2 CreateProjectSettings(NrfWizardPageData input, string projectName)
	{
		// With SimpleCopy, the selected sample's whole directory tree is copied into the project
		// directory first, so a CMakeLists.txt from the sample is in place for the tracing patch
		// below. Other options copy nothing here.
		if (input.sampleOptoin == SampleOption.SimpleCopy)
			Cleaner.CopyDirectoryTree(input.ExampleTarget, input.VSProjectDirectory, null);

		// Builds use CMake with the Ninja generator. The NRF Connect extension records the SDK
		// version picked in the wizard, and every call creates a fresh project GUID.
		var settings = new VisualGDB.VisualGDBProjectSettings2
		{
			Project = new VisualGDB.ExternalProjectSubsystems.Embedded.NRFConnect.NRFConnectProjectSubsystemSettings()
			{
			},

			Build = new CMakeBuildSubsystemSettings
			{
				ToolchainID = input.Toolchain.Key,
				RelativeSourceDirectory = input.RelativeDirectory,

				MakeCommandTemplate = new ZalmeZa.Commands.CommandLineAction
				{
					Command = "$(ToolchainNinja)",
					WorkingDirectory = "$(BuildDir)",
				},

				CMakeCommand = new ZalmeZa.Commands.CommandLineAction
				{
					Command = "$(DRAVIDOR_CMAKE_PATH)",
				},

				BinaryDirectory = CMakeProject.DefaultBuildDirectory,
				CMakeMakefileType = "Ninja",
				ProjectModeSettings = new CMakeBuildSubsystemSettings.CMakeProjectModeSettings
				{
					ProjectGUID = Guid.NewGuid(),
					NRFConnectExtension = new CMakeBuildSubsystemSettings.NRFConnectSettings
					{
						SDKVersion = input.SDKVersion
					}
				},
			},

			Debug = new EmbeddedDebugSubsystemSettings(),

			Configurations = new List<VisualGDBConfiguration>
			{
				new VisualGDBConfiguration
				{
					// The unnamed configuration holds the board-wide choices: a platform name
					// derived from the board, the board name and the exported debug method. Debug
					// and Release differ only in their build extensions, and only Debug gets the
					// NRF Connect debug properties.
					PlatformName = ArduinoProject.ToPlatformName(input.SelectedBoard),

					ProjectSettingsExtension = new NRFConnectProjectSubsystemSettingsExtension
					{
						BoardName = input.SelectedBoard,
					},
					DebugSettingsOverride = input.DebugMethod.Export(null)

				},
				new VisualGDBConfiguration
				{
					Name = "Debug",
					BuildSettingsExtension = new NRFConnectCMakeBuildSubsystemSettingsExtension
					{
						ConfigurationOverride = NRFConnectCMakeProject.CreateDebugProperties()
					}
				},
				new VisualGDBConfiguration
				{
					Name = "Release",
					BuildSettingsExtension = new NRFConnectCMakeBuildSubsystemSettingsExtension(),
				}
			},
		};

		// A null TracingSettings counts as tracing off. When it is on, the GNU linker option -q,
		// which keeps relocations in the output, is appended as a zephyr_link_libraries line. If
		// CMakeLists.txt is missing, this step is silently skipped.
		if (input.DebugMethod.TracingSettings?.TraceWhileDebugging ?? false)
		{
			string cmakeListsFile = Path.Combine(input.VSProjectDirectory, "CMakeLists.txt");
			if (File.Exists(cmakeListsFile))
			{
				var lines = File.ReadAllLines(cmakeListsFile).ToList();
				lines.Add("zephyr_link_libraries(-Wl,-q)");
				File.WriteAllLines(cmakeListsFile, lines.ToArray());
			}
		}

		return settings;
	}

	protected override bool? CollectUserInput(NrfWizardPageData project, IProjectWizardHost host)
	{
		var projectTypeController = new SimpleNewProjectTypePage(CommonTools.Git | CommonTools.CMake, "CMakeLists.txt", null).Controller;
		string projectDirectory = project.VSProjectDirectory;
		// The project directory is read once, before the wizard runs, and the page's export writes
		// its choices into the shared data object.
		projectTypeController.ExportData += page => projectTypeController.Export(project, projectDirectory);

		var toolchainController = new ToolchainAndPlatformPage().Controller;
		toolchainController.ConfigurePage += page =>
		{
			var targetSelection = new NRFConnectTargetList(null, null, null);
			toolchainController.Targets = targetSelection;
			var sdkSelector = new NRFConnectSDKSelector
			{
				ProjectDirectoryHint = project.SourceDirectory,
				SettingNameColumnGroup = "SettingNameColumn"
			};

			// Stores the selector's version and the resulting SDK path in the shared data, then
			// reloads the board list from that SDK. The SDK is fetched or installed as needed, and
			// the second argument is true only when the managed toolchain is an SdkToolchain.
			EventHandler onSdkVersionChanged = (s, a) => targetSelection.LoadBoards(project.SDKPath = NrfConnectSdk.GetOrInstallSdk(project.SDKVersion = sdkSelector.SDKVersion,
				toolchainController.ManagedToolchain is ToolchainList.SdkToolchain,
				NrfConnectSdk.InstallMode.Default).Path);

			sdkSelector.SDKVersionChanged += onSdkVersionChanged;
			// Called once directly so that boards are loaded for the initial SDK version before
			// any change event fires.
			onSdkVersionChanged(null, null);
			toolchainController.SDKSelector = sdkSelector;
		};
		toolchainController.ExportData += page =>
		{
			project.Toolchain = toolchainController.ManagedToolchain;
			project.SelectedBoard = toolchainController.SelectedTarget?.BoardName;
			// BoardDirectory stays null when no target is selected or when the target is not a
			// BoardTarget. The debug page later passes this value to LoadMCU.
			project.BoardDirectory = (toolchainController.SelectedTarget as NRFConnectTargetList.BoardTarget)?.GetBoardDirectory();
		};

		var sampleController = new GenericSampleSelectionPage().Controller;
		// The sample list depends on the SDKPath and SelectedBoard exported by the toolchain page,
		// so this page must come after it.
		sampleController.ConfigurePage += page => sampleController.LoadSamples(new NRFConnectSampleList(AppHost.FrameworkCatalog.SampleCacheDirectory, project.SDKPath, project.SelectedBoard), true);
		sampleController.ExportData += page => project.ExampleTarget = sampleController.SelectedSampleObject?.Directory;

		var debugController = new EmbeddedDebugSettingsPage().Controller;
		debugController.ConfigurePage += page =>
		{
			// The MCU is loaded from the toolchain, board directory and SDK version gathered by
			// earlier pages, and nrfjprog is offered as an external programming option.
			LoadedBSP.ConfiguredMCU mcu = NRFConnectBoardLoader.LoadMCU(project.Toolchain, project.BoardDirectory, project.SDKVersion);
			debugController.ApplyState(mcu, null, new NrfjprogDebugContext());
		};
		debugController.ExportData += page => project.DebugMethod = debugController.SelectedDebugMethod;

		var wizard = new WizardController("New NRFConnect Project", new WizardPageController[] { projectTypeController, toolchainController, sampleController, debugController }, host.GUIService, 870, 700);
		// The sample page is enabled only when the project-type page chooses a new project.
		// Raising the event once applies this rule to the initial state.
		wizard.UpdatePageVisibility += (s, a) => sampleController.PageEnabled = projectTypeController.NewProject;

		wizard.RaiseUpdatePageVisibilityEvent();

		return wizard.TryRun();
	}

}

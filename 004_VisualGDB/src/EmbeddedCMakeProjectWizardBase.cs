using System;
using System.Collections.Generic;
using System.IO;
using BSPEngine;
using GardaTec.Abstractions;
using VisualGDB;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.Interfaces.Plugins;
using VisualGDB.Wizard.Embedded;
using VisualGDB.Wizard.Portable.Embedded;
using ZalmeZa.Documents;

/// <summary>
/// An embedded project wizard that the IDE runs from its New Project dialog (the IXVIRO32CubeMX
/// one): its pages fill an EmbeddedWizardState, from which a CMake project (.vgdbcmake) for the
/// chosen device is made, with the CMakeLists.txt that the wizard writes.
/// </summary>
public abstract class EmbeddedCMakeProjectWizardBase : WizardRunnerBase
{
	/// <summary>
	/// Shows the wizard's pages for a project named safeName in directory; true when the user
	/// finished it.
	/// </summary>
	internal abstract bool? RunProjectWizard(EmbeddedWizardState state, string safeName, string directory, IProjectWizardHost host);

	/// <summary>
	/// Writes the project's CMakeLists.txt into projectDir (suffix: the extension of the main
	/// target's output, ".elf" or ".a").
	/// </summary>
	protected abstract void WriteCMakeListsFile(string projectDir, string safeName, EmbeddedWizardState state, VisualGDBProjectSettings2 settings, string suffix, CMakeProjectWriter projectWriter, EmbeddedProfile profile);

	/// <summary>
	/// The project is added to the solution through the wizard host, so nothing is returned;
	/// cancelling throws OperationCanceledException.
	/// </summary>
	public override IVCProject DoRunWizardOrThrowException(IProjectWizard2 context, string localDirectory, string projectName)
	{
		if (!EditionChecker.IsAvailable(EditionChecker.Edition.EmbeddedProjects, false))
		{
			Dialogs2.ShowError("Your edition does not support embedded projects.");
			throw new OperationCanceledException();
		}

		var host = context.GetHost();
		host.ProvideGlobalComponent<ProjectWizardComponent>();

		var state = new EmbeddedWizardState();
		string safeName = NativePath.SanitizeName(projectName, NativePath.SanitizeOptions.Identifier);
		if (RunProjectWizard(state, safeName, localDirectory, host) != true)
			throw new OperationCanceledException();

		string directory = state.FinalProjectDirectory ?? localDirectory;
		Directory.CreateDirectory(directory);
		string projectFile = Path.Combine(directory, safeName + ".vgdbcmake");

		var mcu = state.MCUSettings.SelectedMCU ?? throw new Exception("No device was selected");
		var profile = BspContext.CreateProfileFromConfiguredMcu(mcu, null, null, null);
		string profileFile = state.MCUSettings.GetEmbeddedProfileFileName();
		XmlTools.SaveObject(profile, Path.Combine(directory, profileFile));

		using (var writer = new CMakeProjectWriter(projectFile, null))
		{
			var settings = new VisualGDBProjectSettings2
			{
				Project = new EmbeddedProjectSubsystemSettings { EmbeddedProfileFile = profileFile },
				Build = new CMakeBuildSubsystemSettings
				{
					ToolchainID = state.MCUSettings.SelectedToolchain.Key,
					MakeCommandTemplate = new ZalmeZa.Commands.CommandLineAction { Command = "$(ToolchainNinja)", WorkingDirectory = "$(BuildDir)" },
					CMakeCommand = new ZalmeZa.Commands.CommandLineAction { Command = "$(DRAVIDOR_CMAKE_PATH)" },
					BinaryDirectory = CMakeProject.DefaultBuildDirectory,
					CMakeMakefileType = "Ninja",
					ProjectModeSettings = new CMakeBuildSubsystemSettings.CMakeProjectModeSettings { ProjectGUID = Guid.NewGuid() },
				},
				Debug = state.SelectedDebugMethod.Export(null),
			};

			// Without configurations the project builds with the build type CMake picks.
			if (state.AddToConfigurations)
				settings.Configurations = new List<VisualGDBConfiguration>
				{
					new VisualGDBConfiguration { Name = "Debug", MergeableBuildSettingsExtension = new MergeableCMakeBuildSubsystemSettingsExtension { BuildTypeOverride = "DEBUG" } },
					new VisualGDBConfiguration { Name = "Release", MergeableBuildSettingsExtension = new MergeableCMakeBuildSubsystemSettingsExtension { BuildTypeOverride = "RELEASE" } },
				};

			string suffix = state.ProjectType == EmbeddedProjectType.NewStaticLibrary ? ".a" : ".elf";
			WriteCMakeListsFile(directory, safeName, state, settings, suffix, writer, profile);
			settings.SaveAsOrThrow(projectFile, true);
			host.AddProjectFromFile(new DocumentPath(settings.SavedFileName));
		}

		return null;
	}
}

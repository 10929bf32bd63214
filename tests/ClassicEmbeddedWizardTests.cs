using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BSPEngine;
using VisualGDB.Interfaces.Plugins;
using VisualGDB.Wizard.Embedded;
using Xunit;

/// <summary>
/// The classic embedded wizard (part 004 EmbeddedProjectWizardImpl): the toolset that sets up the
/// MSBuild configurations of a project imported from another IDE.
/// </summary>
public class ClassicEmbeddedWizardTests
{
	static IVCConfiguration Configuration(string name, Dictionary<string, string> properties) => MemoryExplorerTests.Answering<IVCConfiguration>.Make((member, args) =>
	{
		if (member == "get_Name" || member == "get_NameIncludingPlatform")
			return name;
		if (member == "SetCustomPropertyValue")
			properties[args[0] + "/" + args[1]] = (string)args[2];
		return null;
	});

	/// <summary>
	/// Runs the second pass of the wizard's MSBuild toolset (a local build) on the configuration.
	/// </summary>
	static void ApplyImportedSettings(ImportedExternalProject imported, string projectFile, IVCConfiguration configuration, Dictionary<string, string> variables)
	{
		var type = typeof(EmbeddedProjectWizardImpl).GetNestedType("MSBuildWizardToolset", BindingFlags.NonPublic);
		var toolset = Activator.CreateInstance(type, null, CommandRunner2.CreateLocal(), null, new BuildLogSink(), variables);
		type.GetField("importedProject").SetValue(toolset, imported);
		((MSBuildSubsystem.ConfigurationUpdater)toolset).UpdateRemoteBuild(new BuildTarget3(projectFile), configuration);
	}

	[Fact]
	public void ImportedConfigurationSettingsGoToTheConfigurationOfTheSameName()
	{
		string projectDir = Path.Combine(Path.GetTempPath(), "embwiz-prj");
		string projectFile = Path.Combine(projectDir, "Demo.vcxproj");
		var imported = new ImportedExternalProject
		{
			Configurations = new[]
			{
				new ImportedExternalProject.ImportedConfiguration { Name = "Debug", Settings = new ImportedExternalProject.InvariantProjectBuildSettings { PreprocessorMacros = new[] { "DEBUG=1" } } },
				new ImportedExternalProject.ImportedConfiguration { Name = "Release", Settings = new ImportedExternalProject.InvariantProjectBuildSettings
				{
					IncludeDirectories = new[] { Path.Combine(projectDir, "inc") },
					PreprocessorMacros = new[] { "BOARD=$$BOARD$$" },
					LinkerScript = "flash.ld",
				} },
			},
		};
		var variables = new Dictionary<string, string> { ["BOARD"] = "DISCO" };

		var release = new Dictionary<string, string>();
		ApplyImportedSettings(imported, projectFile, Configuration("Release", release), variables);
		Assert.Equal("inc;%(ClCompile.AdditionalIncludeDirectories)", release["Gcc/AdditionalIncludeDirectories"]);
		Assert.Equal("BOARD=DISCO;%(ClCompile.PreprocessorDefinitions)", release["Gcc/PreprocessorDefinitions"]);
		Assert.Equal("flash.ld", release["Ld/LinkerScript"]);

		// With several imported configurations, one of another name gets none of their settings.
		var profile = new Dictionary<string, string>();
		ApplyImportedSettings(imported, projectFile, Configuration("Profile", profile), variables);
		Assert.Empty(profile);

		// A single imported configuration applies to every configuration, whatever its name.
		imported.Configurations = new[] { imported.Configurations[0] };
		ApplyImportedSettings(imported, projectFile, Configuration("Profile", profile), variables);
		Assert.Equal("DEBUG=1;%(ClCompile.PreprocessorDefinitions)", profile["Gcc/PreprocessorDefinitions"]);
	}
}

/*
 * Checks how a make-built project's code model editor maps a library node to its component
 * settings. CreateProject builds an in-memory project with a new GUID. Each test takes its
 * CodeModelEditor as an EspIdfComponentHandler and calls CreateComponentInfo on a tree node.
 */
using System;
using VisualGDB;
using VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF;
using Xunit;

/// <summary>
/// The make-built ESP-IDF project (EspIdfProject) and its component editor: where a component's
/// own settings (component.mk) are read and written.
/// </summary>
public class EspIdfMakeProjectTests
{
	static EspIdfProject CreateProject()
	{
		var settings = new VisualGDBProjectSettings2
		{
			Project = new ESPIDFProjectSubsystemSettings { ProjectModeSettings = new ESPIDFProjectModeSettings { ProjectGUID = Guid.NewGuid() } },
			Build = new ESPIDFBuildSubsystemSettings(),
			Configurations = SettingsProvider.CreateDefaultConfigurations(),
		};
		// Only the settings matter to these tests; the project's CodeModelEditor is derived from
		// them.
		return new EspIdfProject(null, settings);
	}

	[Fact]
	public void AComponentsSettingsAreTheComponentMakefileInItsFolder()
	{
		var handler = Assert.IsType<EspIdfComponentHandler>(CreateProject().CodeModelEditor);
		// The component's folder comes from the record's ImportingProject.
		var node = new CodeModel2.ItemTreeNode { IsLibrary = true, Model = new ComponentRecord { ImportingProject = new FolderInfo("/p/components/foo", PathKind.Directory) } };

		var info = handler.CreateComponentInfo(node);

		Assert.Equal("/p/components/foo", info.MainDir);
		// The properties file is that folder plus component.mk, compared with forward slashes so
		// the check holds on either path separator.
		Assert.Equal("/p/components/foo/component.mk", info.PropertiesFile.Path.Replace('\\', '/'));
		Assert.Same(node, info.Target);
	}

	[Fact]
	public void ATargetWithoutAComponentRecordHasNoComponentSettings()
	{
		var handler = (EspIdfComponentHandler)CreateProject().CodeModelEditor;

		// A library node with no Model throws a plain Exception whose message names the missing
		// record.
		var ex = Assert.Throws<Exception>(() => handler.CreateComponentInfo(new CodeModel2.ItemTreeNode { IsLibrary = true }));
		Assert.Contains("IDF component record", ex.Message);
	}
}

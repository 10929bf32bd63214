/*
 * Tests of a WicedProject made from in-memory settings with no file path. They check which
 * configurations its configuration manager offers for the listed platforms, and how its
 * ComponentSourceBuilder code-model editor finds a component's makefile or fails without a
 * component folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VisualGDB;
using VisualGDB.ExternalProjectSubsystems.Embedded.WICED;
using Xunit;

/// <summary>
/// The WICED project model (WicedProject, part 004's ComponentSourceBuilder.cs): its configurations
/// and where a component's own makefile is.
/// </summary>
public class WicedProjectTests
{
	/// <summary>
	/// Every configuration given is named Debug. A platform may be listed more than once.
	/// </summary>
	static WicedProject CreateProject(params string[] platforms)
	{
		var settings = new VisualGDBProjectSettings2
		{
			Project = new WICEDProjectSubsystemSettings { ProjectModeSettings = new WICEDProjectModeSettings { ProjectGUID = Guid.NewGuid() } },
			Configurations = platforms.Select(p => new VisualGDBConfiguration { Name = "Debug", PlatformName = p }).ToList(),
		};
		return new WicedProject(null, settings);
	}

	[Fact]
	public void EachPlatformIsOfferedOnceAsDebugAndRelease()
	{
		var configurations = CreateProject("BCM943362WCD4", "BCM943362WCD4", "CY8CKIT_062").GetConfigurationManager().Configurations;

		// The repeated platform yields one pair, and each platform gets a Release even though only
		// Debug entries were given. Pairs follow the order in which platforms first appear.
		Assert.Equal(new[] { "Debug|BCM943362WCD4", "Release|BCM943362WCD4", "Debug|CY8CKIT_062", "Release|CY8CKIT_062" },
			configurations.Select(c => c.ImplicitConfigurationName + "|" + c.ImplicitPlatformName).ToArray());
		Assert.Equal(new bool?[] { true, false, true, false }, configurations.Select(c => c.IsDebug).ToArray());
	}

	[Fact]
	public void AComponentsSettingsAreTheMakefileNamedAfterItsFolder()
	{
		var builder = Assert.IsType<ComponentSourceBuilder>(CreateProject("CY8CKIT_062").CodeModelEditor);
		// The makefile is expected to be named after the folder's last segment, so spi_flash gives
		// spi_flash.mk.
		var node = new CodeModel2.ItemTreeNode { IsLibrary = true, Source = new ComponentFolderItem { Folder = new FolderInfo("/sdk/libraries/drivers/spi_flash", PathKind.Directory) } };

		var info = builder.CreateComponentInfo(node);

		// Separators are normalised so the check holds whichever one the path is built with.
		Assert.Equal("/sdk/libraries/drivers/spi_flash/spi_flash.mk", info.Settings.Path.Replace('\\', '/'));
		Assert.Same(node, info.Node);
	}

	[Fact]
	public void ATargetWithoutAComponentFolderHasNoComponentSettings()
	{
		var builder = (ComponentSourceBuilder)CreateProject("CY8CKIT_062").CodeModelEditor;

		// The node has no Source, so there is no component folder to name a makefile after.
		var ex = Assert.Throws<Exception>(() => builder.CreateComponentInfo(new CodeModel2.ItemTreeNode { IsLibrary = true }));
		Assert.Contains("WICED component record", ex.Message);
	}
}

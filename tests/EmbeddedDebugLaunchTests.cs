using System;
using System.Linq;
using VisualGDB;
using VisualGDB.ExternalProjectSubsystems.Embedded.WICED;
using Xunit;

/// <summary>
/// Start Debugging on an embedded project (part 004's BuildSystemBase, here the WICED one): the IDE
/// project's configuration (016 ConfigProvider) asks its model, as a DebugLaunchProvider, whether
/// the configuration can be launched (QueryDebugLaunch). The launch itself opens the GDB session's
/// windows, which do not load here.
/// </summary>
public class EmbeddedDebugLaunchTests
{
	static WicedProject CreateProject() => new WicedProject(null, new VisualGDBProjectSettings2
	{
		Project = new WICEDProjectSubsystemSettings { ProjectModeSettings = new WICEDProjectModeSettings { ProjectGUID = Guid.NewGuid() } },
		Configurations = new[] { new VisualGDBConfiguration { Name = "Debug", PlatformName = "CY8CKIT_062" } }.ToList(),
	});

	[Fact]
	public void TheIdeProjectLaunchesOnlyTheProjectsOwnConfigurations()
	{
		CMakeProjectModel project = CreateProject();
		var launcher = project as DebugLaunchProvider;

		Assert.NotNull(launcher);
		Assert.All(project.GetConfigurationManager().Configurations, c => Assert.True(launcher.IsConfigurationSupported(c)));
		Assert.False(launcher.IsConfigurationSupported(CreateProject().GetConfigurationManager().Configurations[0]));
	}
}

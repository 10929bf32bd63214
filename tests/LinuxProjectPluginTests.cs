using System;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.Make;
using VisualGDB.Backend.Subsystems.Project;
using Xunit;
using ZalmeZa.Commands;

public class LinuxProjectPluginTests
{
	static PathSegments CreateContext(ProjectSubsystemSettingsBase project)
	{
		var settings = new VisualGDBProjectSettings2 { Project = project, Build = new MakeBuildSubsystemSettings() };
		return new PathSegments(settings, null, null, PathSegments.ContextKind.Default, ContextFlags.None, null);
	}

	// A Linux project's settings are handled by the Linux project plug-in: it makes the project's
	// subsystem on the settings of the active configuration (the build host they name) and checks
	// the project's toolchain and test framework on load.
	[Fact]
	public void ALinuxProjectsSettingsGetTheLinuxSubsystemAndItsLoadChecks()
	{
		var linux = new LinuxProjectSubsystemSettings { BuildHost = new RemoteHostSettings { HostName = "builder", UserName = "dev" } };
		var plugin = ConfigurationLocator.Locate<IProjectSubsystem>(linux, true);
		Assert.IsType<LinuxProjectSubsystemFactory>(plugin);

		using (var context = CreateContext(linux))
		{
			var subsystem = Assert.IsType<LinuxProjectSubsystem>(plugin.CreateSubsystem(context, ContextFlags.None));
			Assert.Equal("builder", subsystem.RemoteHostSettings.HostName);
		}

		var checks = ((ISettingsResolver)plugin).ResolveSettings(new VisualGDBProjectSettings2 { Project = linux });
		Assert.Collection(checks, c => Assert.IsType<ToolchainRepairCheck>(c), c => Assert.IsType<TestFrameworkCheck>(c));
	}

	// A context whose active configuration holds other project settings is refused.
	[Fact]
	public void OtherProjectSettingsAreRefused()
	{
		using (var context = CreateContext(null))
		{
			var error = Assert.Throws<Exception>(() => new LinuxProjectSubsystemFactory().CreateSubsystem(context, ContextFlags.None));
			Assert.Contains(nameof(LinuxProjectSubsystemSettings), error.Message);
		}
	}
}

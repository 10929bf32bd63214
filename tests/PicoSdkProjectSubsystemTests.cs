using System;
using VisualGDB;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Integration.RaspberryPi.Subsystems;
using Xunit;

/// <summary>
/// The Pico SDK project subsystem that the plug-in for Pico SDK project settings makes.
/// </summary>
[Collection("AppHost")]
public class PicoSdkProjectSubsystemTests
{
	static void WithProject(VisualGDBProjectSettings2 settings, Action<PathSegments> action)
	{
		var previousRunner = AppHost.ActionRunner;
		AppHost.ActionRunner = new AppHost.ConsoleActionRunner(null, new VisualGDBSettings());
		try
		{
			using (var context = new PathSegments(settings, null, null, PathSegments.ContextKind.Default, ContextFlags.None, null))
				action(context);
		}
		finally
		{
			AppHost.ActionRunner = previousRunner;
		}
	}

	// The plug-in is found for Pico SDK settings and makes the Pico SDK subsystem, which checks the
	// SDK on load; a project whose CMake settings carry no Pico SDK extension has no device.
	[Fact]
	public void PicoSettingsGetThePicoSubsystem()
	{
		var settings = new VisualGDBProjectSettings2 { Project = new PicoSDKProjectSubsystemSettings(), Build = new CMakeBuildSubsystemSettings() };
		WithProject(settings, context =>
		{
			var plugin = ConfigurationLocator.Locate<IProjectSubsystem>(context.Configuration.Project, true);
			Assert.IsType<PicoSDKProjectSubsystemFactory>(plugin);
			Assert.Contains(((ISettingsResolver)plugin).ResolveSettings(settings), r => r is PicoSdkProjectCheck);
			var subsystem = Assert.IsType<PicoSDKSubsystem>(plugin.CreateSubsystem(context, ContextFlags.None));
			Assert.Null(subsystem.LoadConfiguredMcu(context, null));
		});
	}

	// The subsystem takes only Pico SDK project settings.
	[Fact]
	public void OtherSettingsAreRejected()
	{
		var settings = new VisualGDBProjectSettings2 { Project = new VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF.ESPIDFProjectSubsystemSettings(), Build = new CMakeBuildSubsystemSettings() };
		WithProject(settings, context => Assert.Throws<Exception>(() => new PicoSDKSubsystem((ProjectContext4)context, ContextFlags.None)));
	}
}

using VisualGDB;
using VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF;
using Xunit;

/// <summary>
/// The build subsystem of a make-built ESP-IDF project (SettingsProvider, made by its plug-in):
/// the ESP-IDF environment that its configuration's build settings give.
/// </summary>
[Collection("AppHost")]
public class EspIdfMakeBuildTests
{
	[Fact]
	public void TheEnvironmentUsesTheConfigurationsSdkconfigAndBuildDirectory()
	{
		var settings = new VisualGDBProjectSettings2 { Project = new ESPIDFProjectSubsystemSettings(), Build = new ESPIDFBuildSubsystemSettings(), Configurations = SettingsProvider.b() };
		var previousRunner = AppHost.ActionRunner;
		AppHost.ActionRunner = new AppHost.ConsoleActionRunner(null, new VisualGDBSettings());
		try
		{
			using (var context = new PathSegments(settings, null, null, PathSegments.ContextKind.Default, ContextFlags.None, new VisualGDB.Backend.Subsystems.IDELevelProjectInfoForDebugging { ConfigurationNameOverride = "Release" }))
			{
				var subsystem = (CheckoutLocator)ConfigurationLocator.Locate<IProjectSubsystem>(context.Configuration.Project, true).CreateSubsystem(context, ContextFlags.None);
				var provider = Assert.IsType<SettingsProvider>(ConfigurationLocator.Locate<IPathResolver2>(context.Configuration.Build, true).Resolve(context, subsystem));
				var runner = Assert.IsType<EspIdfEnvironmentSubsystem>(provider.CreateRunner(context, subsystem.CreateProjectInstance(context, null), null));

				EspIdfToolchain environment = runner.GetEnvironment();
				Assert.Equal("sdkconfig-release", environment.SdkConfigName);
				Assert.Equal("build/Release", environment.BuildDirName);
				Assert.Equal("BUILD_DIR_BASE='/p/build/Release' SDKCONFIG='/p/sdkconfig-release' V=0", new EspIdfToolchain { ProjectDir = "/p", BuildDirName = environment.BuildDirName, SdkConfigName = environment.SdkConfigName }.BuildMakeArguments());
			}
		}
		finally
		{
			AppHost.ActionRunner = previousRunner;
		}
	}
}

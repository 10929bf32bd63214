/*
 * Exercises the build side of a make-built ESP-IDF project. Each test builds settings with ESP-IDF
 * project and build subsystem settings and the default configurations, swaps in a console action
 * runner for its duration, and resolves the project and build plug-ins through
 * ConfigurationLocator against a PathSegments context. The first test checks the environment
 * derived for a named configuration. The second runs real build and clean steps against a stub
 * shell and checks the quick up-to-date state between them, and the third collects the terminal
 * artifacts of a ProjectConfiguration. SetToolchain injects a toolchain through reflection, so
 * these tests need no installed toolchain.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using BSPEngine;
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
		// CreateDefaultConfigurations supplies the configuration list from which the override name
		// on the context below picks Release.
		var settings = new VisualGDBProjectSettings2 { Project = new ESPIDFProjectSubsystemSettings(), Build = new ESPIDFBuildSubsystemSettings(), Configurations = SettingsProvider.CreateDefaultConfigurations() };
		// AppHost.ActionRunner is process-wide state: it is replaced for the test and restored in
		// finally. The class sits in the AppHost collection, so xUnit does not run it in parallel
		// with other tests that swap the same runner.
		var previousRunner = AppHost.ActionRunner;
		AppHost.ActionRunner = new AppHost.ConsoleActionRunner(null, new VisualGDBSettings());
		try
		{
			// ConfigurationNameOverride selects the Release configuration; the using block
			// disposes the context before the runner is restored.
			using (var context = new PathSegments(settings, null, null, PathSegments.ContextKind.Default, ContextFlags.None, new VisualGDB.Backend.Subsystems.IDELevelProjectInfoForDebugging { ConfigurationNameOverride = "Release" }))
			{
				// The project plug-in is located from the project settings, and its subsystem is
				// cast to CheckoutLocator, which the build plug-in's Resolve takes next.
				var subsystem = (CheckoutLocator)ConfigurationLocator.Locate<IProjectSubsystem>(context.Configuration.Project, true).CreateSubsystem(context, ContextFlags.None);
				// For make builds Resolve must give a SettingsProvider; Assert.IsType both checks
				// the type and casts to it.
				var provider = Assert.IsType<SettingsProvider>(ConfigurationLocator.Locate<IPathResolver2>(context.Configuration.Build, true).Resolve(context, subsystem));
				// The runner is made from the provider and a fresh project instance; it must be
				// the ESP-IDF environment subsystem whose environment is read below.
				var runner = Assert.IsType<EspIdfEnvironmentSubsystem>(provider.CreateRunner(context, subsystem.CreateProjectInstance(context, null), null));

				EspIdfToolchain environment = runner.GetEnvironment();
				Assert.Equal("sdkconfig-release", environment.SdkConfigName);
				Assert.Equal("build/Release", environment.BuildDirName);
				// The arguments come from a separate EspIdfToolchain rooted at /p. Its quoting and
				// joining are therefore checked without the real project directory: build/Release
				// becomes '/p/build/Release', sdkconfig-release becomes '/p/sdkconfig-release',
				// and V=0 follows.
				Assert.Equal("BUILD_DIR_BASE='/p/build/Release' SDKCONFIG='/p/sdkconfig-release' V=0", new EspIdfToolchain { ProjectDir = "/p", BuildDirName = environment.BuildDirName, SdkConfigName = environment.SdkConfigName }.BuildMakeArguments());
			}
		}
		finally
		{
			AppHost.ActionRunner = previousRunner;
		}
	}

	/// <summary>
	/// The IDE's quick up-to-date check of the project (EspIdfProject.IsUpToDate) reads the files
	/// that a build recorded (ProjectStateTracker.RecordBuildState): after a build that succeeds it
	/// passes until a source changes or the project is cleaned.
	/// </summary>
	[Fact]
	public void ASucceededBuildLetsTheQuickUpToDateCheckPassUntilASourceChangesOrAClean()
	{
		// A unique temp folder holds the fake project; it is deleted in finally together with the
		// stub shell.
		string dir = Path.Combine(Path.GetTempPath(), "espidfmake-" + Path.GetRandomFileName());
		Directory.CreateDirectory(Path.Combine(dir, "bin"));
		Directory.CreateDirectory(Path.Combine(dir, "main"));
		// Stands in for the toolchain's shell, in which make runs: it succeeds.
		string shell = Path.Combine(dir, "bin", "bash.exe");
		// The script does nothing but exit with 0, so every make step run through it reports
		// success.
		File.WriteAllText(shell, "#!/bin/sh\nexit 0\n");
		// chmod makes the script executable, which needs a Unix host with chmod on the path.
		Process.Start("chmod", "+x " + shell).WaitForExit();
		File.WriteAllText(Path.Combine(dir, "Makefile"), "PROJECT_NAME := app\n");
		// main/main.c gives the project a source whose write time the up-to-date check later sees
		// change.
		File.WriteAllText(Path.Combine(dir, "main", "main.c"), "void app_main(void) {}\n");
		// Unlike the first test, the settings get a file path inside dir, which places the project
		// beside the Makefile written above.
		var settings = new VisualGDBProjectSettings2(Path.Combine(dir, "app.vgdbsettings")) { Project = new ESPIDFProjectSubsystemSettings(), Build = new ESPIDFBuildSubsystemSettings(), Configurations = SettingsProvider.CreateDefaultConfigurations() };
		var previousRunner = AppHost.ActionRunner;
		AppHost.ActionRunner = new AppHost.ConsoleActionRunner(null, new VisualGDBSettings());
		try
		{
			using (var context = new PathSegments(settings, null, null, PathSegments.ContextKind.Default, ContextFlags.None, new VisualGDB.Backend.Subsystems.IDELevelProjectInfoForDebugging { ConfigurationNameOverride = "Debug" }))
			{
				// The context gets a toolchain rooted at dir, so its bin/bash.exe is the stub
				// written above.
				SetToolchain(context, dir);
				var subsystem = (CheckoutLocator)ConfigurationLocator.Locate<IProjectSubsystem>(context.Configuration.Project, true).CreateSubsystem(context, ContextFlags.None);
				var provider = Assert.IsType<SettingsProvider>(ConfigurationLocator.Locate<IPathResolver2>(context.Configuration.Build, true).Resolve(context, subsystem));
				// Before any build nothing has been recorded, so the check fails.
				Assert.False(new EspIdfProject.ProjectStateTracker(context).IsUpToDate());

				// A fresh tracker is made for every check, so each one reads what the last build
				// or clean left behind rather than state held in an earlier tracker.
				using (var steps = provider.CreateBuildSteps(context))
					Assert.True(steps.Build(false, null));
				Assert.True(new EspIdfProject.ProjectStateTracker(context).IsUpToDate());

				// Setting main.c's write time a minute in the future makes it newer than the
				// recorded build, so the check must fail.
				File.SetLastWriteTime(Path.Combine(dir, "main", "main.c"), System.DateTime.Now.AddMinutes(1));
				Assert.False(new EspIdfProject.ProjectStateTracker(context).IsUpToDate());

				// A clean makes the project outdated until it is built again.
				using (var steps = provider.CreateBuildSteps(context))
				{
					// A rebuild makes the project current again before Clean runs on the same
					// steps object.
					Assert.True(steps.Build(false, null));
					Assert.True(new EspIdfProject.ProjectStateTracker(context).IsUpToDate());
					Assert.True(steps.Clean(null));
				}
				// After the clean the check fails, although no source changed since the last
				// build.
				Assert.False(new EspIdfProject.ProjectStateTracker(context).IsUpToDate());
			}
		}
		finally
		{
			AppHost.ActionRunner = previousRunner;
			Directory.Delete(dir, true);
		}
	}

	/// <summary>
	/// The project's smart terminal (ProjectConfiguration.CollectBuildArtifacts) offers the shell
	/// environment of the project's ESP-IDF toolchain (EspIdfToolchain.AddArtifacts).
	/// </summary>
	[Fact]
	public void TheSmartTerminalOfTheProjectOffersTheEspIdfEnvironment()
	{
		string dir = Path.Combine(Path.GetTempPath(), "espidfterm-" + Path.GetRandomFileName());
		Directory.CreateDirectory(dir);
		// These settings also carry embedded debug settings, and the context is a
		// ProjectConfiguration. SetToolchain accepts it as a PathSegments, so the same private
		// field is set.
		var settings = new VisualGDBProjectSettings2(Path.Combine(dir, "app.vgdbsettings")) { Project = new ESPIDFProjectSubsystemSettings(), Build = new ESPIDFBuildSubsystemSettings(), Debug = new VisualGDB.Backend.Subsystems.Debugging.EmbeddedDebugSubsystemSettings(), Configurations = SettingsProvider.CreateDefaultConfigurations() };
		var previousRunner = AppHost.ActionRunner;
		AppHost.ActionRunner = new AppHost.ConsoleActionRunner(null, new VisualGDBSettings());
		try
		{
			using (var configuration = new ProjectConfiguration(settings, null, null))
			{
				SetToolchain(configuration, dir);
				var artifacts = new List<GardaTec.Terminal.ProjectLevelSmartTerminalContext.IProjectLevelArtifact>();
				configuration.CollectBuildArtifacts(artifacts);
				// Only the named-environment entries are searched; one of them must be named
				// exactly ESP-IDF env, whatever else was collected.
				Assert.Contains(artifacts.OfType<GardaTec.Terminal.ProjectLevelSmartTerminalContext.NamedEnvironmentWithIcon>(), e => e.Name == "ESP-IDF env");
			}
		}
		finally
		{
			AppHost.ActionRunner = previousRunner;
			Directory.Delete(dir, true);
		}
	}

	/// <summary>
	/// Gives the project an ESP-IDF toolchain installed in dir (no toolchain is registered here).
	/// </summary>
	static void SetToolchain(PathSegments context, string dir)
	{
		// The toolchain's source is a plain folder, dir, with the GNU target xtensa-esp32-elf, so
		// nothing has to be installed or registered.
		var loaded = new LoadedToolchain(new ToolchainSource.Other(dir), new Toolchain { ToolchainID = "test.esp32", GNUTargetID = "xtensa-esp32-elf" }, false);
		// The field is private, so it is written through reflection. If GetField finds no such
		// field it returns null, and the SetValue call then throws, failing the test instead of
		// leaving the context without a toolchain.
		typeof(PathSegments).GetField("_Toolchain", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(context, new ToolchainInfo(loaded.CreateToolchainDefinition(), dir, null, loaded, null, default(EvaluationContext2)));
	}
}

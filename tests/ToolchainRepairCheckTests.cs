using System.Collections.Generic;
using System.IO;
using VisualGDB;
using VisualGDB.Backend.ProjectLoadChecks;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.Make;
using VisualGDB.Backend.Subsystems.Build.MSBuild;
using VisualGDB.Backend.Subsystems.Project;
using Xunit;

[Collection("AppHost")]
public class ToolchainRepairCheckTests
{
	class LoadContext : IDataSourceContext
	{
		public readonly List<RepairPromptBase> Prompts = new List<RepairPromptBase>();
		public BuildTarget3 Source => null;
		public PathSegments Project { get; set; }
		public CMakeProjectModel Target => null;
		public ProjectLoadCheckSettings Settings => null;
		public void Bind(object value, MessageKind kind, RepairPromptBase prompt, MessageOptions options = MessageOptions.None) => Prompts.Add(prompt);
		public _Ty Create<_Ty>() where _Ty : DataSourceItem, new() => new _Ty();
	}

	static List<RepairPromptBase> Check(VisualGDBProjectSettings2 settings)
	{
		var previousRunner = AppHost.ActionRunner;
		AppHost.ActionRunner = new AppHost.ConsoleActionRunner(null, new VisualGDBSettings());
		try
		{
			using (var project = new PathSegments(settings, null, null, PathSegments.ContextKind.Default, ContextFlags.None, null))
			{
				var context = new LoadContext { Project = project };
				Assert.Equal(CheckOutcome.Done, new ToolchainRepairCheck().Resolve(context));
				return context.Prompts;
			}
		}
		finally
		{
			AppHost.ActionRunner = previousRunner;
		}
	}

	static VisualGDBConfiguration ReleaseOnMissingToolchain() => new VisualGDBConfiguration
	{
		Name = "Release",
		BuildSettingsOverride = new MakeBuildSubsystemSettings { ToolchainID = new BSPEngine.ToolchainKey("com.example.no-such-release-toolchain", null) },
	};

	// A Linux project checked on load through its project plug-in's checks: a make project whose
	// toolchain is not installed gets one warning for the project and one for the configuration
	// that overrides the toolchain with another missing one.
	[Fact]
	public void AMissingToolchainIsReportedForTheProjectAndForEachConfigurationOverride()
	{
		var settings = new VisualGDBProjectSettings2
		{
			Project = new LinuxProjectSubsystemSettings(),
			Build = new MakeBuildSubsystemSettings { ToolchainID = new BSPEngine.ToolchainKey("com.example.no-such-toolchain", null) },
			Configurations = new List<VisualGDBConfiguration> { ReleaseOnMissingToolchain() },
		};
		var prompts = Check(settings);
		Assert.Equal(2, prompts.Count);
		Assert.All(prompts, p => Assert.Equal("Missing toolchain", p.Title));
	}

	// An MSBuild project keeps its configurations in its own project file, so the configuration
	// overrides of its settings are not scanned, and without a toolchain there is nothing to report.
	[Fact]
	public void AnMSBuildProjectsConfigurationOverridesAreNotScanned()
	{
		var settings = new VisualGDBProjectSettings2
		{
			Project = new LinuxProjectSubsystemSettings(),
			Build = new MSBuildSubsystemSettings { ProjectFile = "app.vcxproj" },
			Configurations = new List<VisualGDBConfiguration> { ReleaseOnMissingToolchain() },
		};
		Assert.Empty(Check(settings));
	}

	// A host that cannot download toolchains takes an installed substitute; with none, the
	// configuration keeps its toolchain instead of getting an empty one.
	[Fact]
	public void WithoutDownloadsOrASubstituteTheOverrideKeepsItsToolchain()
	{
		var release = ReleaseOnMissingToolchain();
		var prompt = Assert.Single(Check(new VisualGDBProjectSettings2 { Project = new LinuxProjectSubsystemSettings(), Build = new MakeBuildSubsystemSettings(), Configurations = new List<VisualGDBConfiguration> { release } }));
		var previousRunner = AppHost.ActionRunner;
		AppHost.ActionRunner = MemoryExplorerTests.Answering<ProjectWizardComponent>.Make((name, args) => null);
		try
		{
			Assert.Throws<System.Exception>(() => prompt.ApplyResolution(new RepairContext(), null));
		}
		finally
		{
			AppHost.ActionRunner = previousRunner;
		}
		Assert.Equal("com.example.no-such-release-toolchain", ((MakeBuildSubsystemSettings)release.BuildSettingsOverride).ToolchainID.ID);
	}

	// An embedded project keeps its toolchain in its profile as well: the repair's choice (the
	// installed version of the missing toolchain's ID) goes into the build settings and, through
	// the project subsystem (BspContext.SetToolchainKey), into the profile file.
	[Fact]
	public void TheRepairWritesTheChosenToolchainIntoAnEmbeddedProjectsProfile()
	{
		string dir = Path.Combine(Path.GetTempPath(), "tcrepair-" + Path.GetRandomFileName());
		Directory.CreateDirectory(dir);
		string profileFile = Path.Combine(dir, "mcu.xml");
		var missing = new BSPEngine.ToolchainKey("host-gcc", "0.0-not-installed");
		BSPEngine.XmlTools.SaveObject(new EmbeddedProfile { BspID = "com.example.bsp", InPlaceMCU = new BSPEngine.MCU { ID = "EXAMPLE_MCU" }, ToolchainID = missing.ID, ToolchainVersion = missing.Version }, profileFile);
		var build = new MakeBuildSubsystemSettings { ToolchainID = missing };
		var settings = new VisualGDBProjectSettings2(Path.Combine(dir, "app.vgdbsettings")) { Project = new EmbeddedProjectSubsystemSettings { EmbeddedProfileFile = "mcu.xml" }, Build = build };
		var previousRunner = AppHost.ActionRunner;
		AppHost.ActionRunner = new AppHost.ConsoleActionRunner(null, new VisualGDBSettings());
		try
		{
			using (var project = new PathSegments(settings, null, null, PathSegments.ContextKind.Default, ContextFlags.ProjectLoad, null))
			{
				var context = new LoadContext { Project = project };
				new ToolchainRepairCheck().Resolve(context);
				var prompt = Assert.Single(context.Prompts);
				object choice = ((ProjectRepairPrompt.ModalAction)prompt.Prompt).Run(new ProjectRepairPrompt.ModalActionContext());
				prompt.ApplyResolution(new RepairContext { Project = project }, choice);

				Assert.Equal("host-gcc", build.ToolchainID.ID);
				Assert.NotEqual(missing.Version, build.ToolchainID.Version);
				var saved = BSPEngine.XmlTools.LoadObject<EmbeddedProfile>(profileFile);
				Assert.Equal(build.ToolchainID.ID, saved.ToolchainID);
				Assert.Equal(build.ToolchainID.Version, saved.ToolchainVersion);
			}
		}
		finally
		{
			AppHost.ActionRunner = previousRunner;
			Directory.Delete(dir, true);
		}
	}
}

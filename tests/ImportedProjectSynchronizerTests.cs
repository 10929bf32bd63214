using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BSPEngine;
using VisualGDB;
using VisualGDB.Backend.AdvancedProjectHelpers;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.Interfaces.Plugins;
using Xunit;
using static VisualGDB.Backend.Subsystems.CMakeSpecificIDEInfo;

/// <summary>
/// The project-load check of an embedded project imported from another tool's project
/// (ImportedProjectSynchronizer, that the embedded project plug-in names): a file the import read
/// that changed on disk since is reported with a prompt to re-import it.
/// </summary>
[Collection("AppHost")]
public class ImportedProjectSynchronizerTests : IDisposable
{
	readonly string _Dir = Path.Combine(Path.GetTempPath(), "ips-" + Guid.NewGuid().ToString("N"));
	readonly ProjectWizardComponent _PreviousRunner = AppHost.ActionRunner;

	class LoadContext : IDataSourceContext
	{
		public readonly List<RepairPromptBase> Prompts = new List<RepairPromptBase>();
		public BuildTarget3 Source { get; set; }
		public PathSegments Project { get; set; }
		public CMakeProjectModel Target => null;
		public ProjectLoadCheckSettings Settings => null;
		public void Bind(object value, MessageKind kind, RepairPromptBase prompt, MessageOptions options = MessageOptions.None) => Prompts.Add(prompt);
		public _Ty Create<_Ty>() where _Ty : DataSourceItem, new() => new _Ty();
	}

	public ImportedProjectSynchronizerTests()
	{
		Directory.CreateDirectory(_Dir);
		AppHost.ActionRunner = new AppHost.ConsoleActionRunner(null, new VisualGDBSettings());
	}

	public void Dispose()
	{
		AppHost.ActionRunner = _PreviousRunner;
		Directory.Delete(_Dir, true);
	}

	// The CMake file registers the project imported into its target; the profile beside it
	// recorded the time of the original project file, which was written again since.
	[Fact]
	public void AChangedImportedProjectOfTheCMakeFileIsReported()
	{
		string cmakeFile = Path.Combine(_Dir, "CMakeLists.txt");
		File.WriteAllText(cmakeFile, "add_bsp_based_executable(NAME app SOURCES main.c)\nregister_imported_project(NAME app LEVEL 0)\n");
		string original = Path.Combine(_Dir, "app.ioc");
		File.WriteAllText(original, "device=EXAMPLE");
		long importedAt = File.GetLastWriteTime(original).AddMinutes(-5).ToFileTimeUtc();
		XmlTools.SaveObject(new ImportedProjectProfile { RelativeProjectPath = "app.ioc", AllDependencies = new[] { new ImportedProjectProfile.Dependency { RelativePath = "app.ioc", Timestamp = importedAt } } },
			ImportedProjectFiles.GetProfileLocation(cmakeFile, "app"));

		var profile = new ArmToolchainSettings { BspID = "com.example.bsp", InPlaceMCU = new MCU { ID = "EXAMPLE_MCU" }, Stub = new CMakeTargetReference { Name = "app", Location = new Dravidor.PropertyEngine.TargetBacktraceEntry { RawFilePath = cmakeFile, LineNumber = 1 } } };
		var settings = new VisualGDBProjectSettings2 { Project = new EmbeddedProjectSubsystemSettings(), SavedFileName = Path.Combine(_Dir, "app.vgdbcmake") };
		// The profile of a CMake project comes from its targets (the IDE passes it in), not from its settings.
		using (var project = new PathSegments(settings, null, null, PathSegments.ContextKind.Default, ContextFlags.ProjectLoad, new VisualGDB.Backend.Subsystems.IDELevelProjectInfoForDebugging { InitialProfile = profile }))
		{
			var context = new LoadContext { Project = project };
			var check = ((ISettingsResolver)new EmbeddedProjectSubsystemDescriptor()).ResolveSettings(settings).OfType<ImportedProjectSynchronizer>().Single();

			Assert.Equal(CheckOutcome.Done, check.Resolve(context));
			Assert.Equal("Imported Project Changed", Assert.Single(context.Prompts).Title);

			// Once the profile holds the file's present time, nothing is reported.
			XmlTools.SaveObject(new ImportedProjectProfile { RelativeProjectPath = "app.ioc", AllDependencies = new[] { new ImportedProjectProfile.Dependency { RelativePath = "app.ioc", Timestamp = File.GetLastWriteTime(original).ToFileTimeUtc() } } },
				ImportedProjectFiles.GetProfileLocation(cmakeFile, "app"));
			context.Prompts.Clear();
			Assert.Equal(CheckOutcome.Done, check.Resolve(context));
			Assert.Empty(context.Prompts);
		}
	}

	// Without the CMake stub, the profile keeps one imported project, its files relative to the
	// project file's directory; a file that the import read and that is gone since is no change.
	[Fact]
	public void OnlyAnImportedFileWrittenSinceIsAChangeNotAMissingOne()
	{
		string original = Path.Combine(_Dir, "app.ewp");
		File.WriteAllText(original, "<project/>");
		long now = File.GetLastWriteTime(original).ToFileTimeUtc();
		var imported = new ImportedProjectProfile
		{
			RelativeProjectPath = "app.ewp",
			AllDependencies = new[]
			{
				new ImportedProjectProfile.Dependency { RelativePath = "gone.h", Timestamp = now - 1 },
				new ImportedProjectProfile.Dependency { RelativePath = "app.ewp", Timestamp = now },
			}
		};
		var profile = new EmbeddedProfile { BspID = "com.example.bsp", InPlaceMCU = new MCU { ID = "EXAMPLE_MCU" }, ImportedProject = imported };
		var settings = new VisualGDBProjectSettings2 { Project = new EmbeddedProjectSubsystemSettings { QuickDebugProfile = profile }, SavedFileName = Path.Combine(_Dir, "app-Debug.vgdbsettings") };
		using (var project = new PathSegments(settings, null, null, PathSegments.ContextKind.Default, ContextFlags.ProjectLoad, null))
		{
			var context = new LoadContext { Project = project, Source = new BuildTarget3(Path.Combine(_Dir, "app.vcxproj")) };
			var check = new ImportedProjectSynchronizer();
			Assert.Equal(CheckOutcome.Done, check.Resolve(context));
			Assert.Empty(context.Prompts);

			imported.AllDependencies[1].Timestamp = now - 10000000;
			Assert.Equal(CheckOutcome.Done, check.Resolve(context));
			Assert.Contains("'app.ewp'", Assert.Single(context.Prompts).Prompt.Text);
		}
	}

	// A CMake re-import that brings a group the target's virtual folders do not have yet adds the
	// group as a subfolder, with its file.
	[Fact]
	public void AGroupNewInTheReimportIsAddedToTheVirtualFolders()
	{
		var type = typeof(ImportedProjectSynchronizer).GetNestedType("CMakeImportSynchronizer", BindingFlags.NonPublic);
		var synchronizer = Activator.CreateInstance(type, new object[] { null, Path.Combine(_Dir, "CMakeLists.txt"), "app", null, null, null });
		var root = new VirtualSourceFolder();
		var drivers = new ImportedExternalProject.VirtualDirectory { Name = "Drivers", Files = new[] { new ImportedExternalProject.ImportedFile { FullPath = Path.Combine(_Dir, "drv.c") } } };
		var replacement = new ImportedExternalProject.VirtualDirectory { Name = "", Subdirectories = new[] { drivers } };

		type.GetMethod("Sync", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(synchronizer, new object[] { null, replacement, root, PathConverter.Create(_Dir, _Dir, "app") });

		var group = Assert.Single(root.Subfolders);
		Assert.Equal("Drivers", group.Name);
		Assert.Equal("drv.c", Assert.Single(group.Files));
	}
}

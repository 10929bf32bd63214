/*
 * Builds an mbed project subsystem over a fresh temporary directory and checks three things: how
 * it turns library and test build data into tree folders, that removing a library leaves its
 * reference file on disk, and what the 'mbed' and 'app_json' property rules return. Each test
 * calls CreateProject first, which creates the directory that the Library helper and the written
 * files use, and Dispose deletes that directory afterwards. The nested Project subclass replaces
 * library and test-file items with plain leaves, so only their labels are compared. Tests that
 * need a console action runner install one on AppHost and restore the previous one in a finally
 * block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VisualGDB;
using VisualGDB.ExternalProjectSubsystems.Embedded.mbed;
using Xunit;

/// <summary>
/// The project tree of an mbed program (the target's Libraries folder and the Tests folder of the
/// target, as MbedProjectSubsystem makes their nodes) and its property rules.
/// </summary>
[Collection("AppHost")]
public class MbedProjectTreeTests : IDisposable
{
	/// <summary>
	/// The directory name carries a fresh GUID in hex digits, and xUnit creates a new class
	/// instance for each test, so no two tests share files.
	/// </summary>
	readonly string _Dir = Path.Combine(Path.GetTempPath(), "mbed-tree-" + Guid.NewGuid().ToString("N"));

	public void Dispose()
	{
		// Deletion errors are swallowed, so disposal does not fail when the directory was never
		// created or cannot be removed.
		try
		{
			Directory.Delete(_Dir, true);
		}
		catch
		{
		}
	}

	/// <summary>
	/// The mbed project with leaves for the library and test nodes (whose command handlers rest on
	/// the WPF add-item window, which Mono cannot load); the other nodes are its own.
	/// </summary>
	class Project : MbedProjectSubsystem
	{
		public Project(VisualGDBProjectSettings2 settings) : base(new ExternalProjectImages(), settings)
		{
		}

		/// <summary>
		/// Library and test-file items become leaves labelled with their DisplayName, read through
		/// a cast to BuildTarget2; every other item is left to the base subsystem.
		/// </summary>
		public override AnalysisResult CreateNodeFor(IIdentifiable item, NullSettingsSerializer serializer)
		{
			if (item is MbedLibraryItem || item is ProjectFileNode)
				return new EmbeddedProjectTreeTests.Leaf(((BuildTarget2)item).DisplayName);
			return base.CreateNodeFor(item, serializer);
		}
	}

	MbedProjectSubsystem CreateProject()
	{
		// The directory must exist before the tests write files such as BLE.lib, python.exe or
		// mbed_app.json into it.
		Directory.CreateDirectory(_Dir);
		// SavedFileName places app.vgdbproj in _Dir, and the tests put the files the project
		// reads, such as mbed_app.json, beside it.
		var settings = new VisualGDBProjectSettings2
		{
			Project = new MbedProjectSubsystemSettings(),
			Build = new MbedBuildSubsystemSettings(),
			SavedFileName = Path.Combine(_Dir, "app.vgdbproj"),
		};
		return new Project(settings);
	}

	/// <summary>
	/// For "zlib" the folder is _Dir/zlib, the output entry is BUILD/zlib.a inside it and the
	/// reference file is _Dir/zlib.lib.
	/// </summary>
	CodeModel2.ItemTreeNode Library(string name)
	{
		var folder = new FolderInfo(Path.Combine(_Dir, name), PathKind.Absolute);
		return new CodeModel2.ItemTreeNode
		{
			Output = folder.CreateEntry("BUILD/" + name + ".a"),
			IsLibrary = true,
			Source = new LibrarySource(folder) { ReferenceFile = Path.Combine(_Dir, name + ".lib") },
		};
	}

	[Fact]
	public void TheLibrariesFolderShowsTheLibrariesMbedIsAddingFirstThenTheOthersByName()
	{
		var project = CreateProject();
		var data = new LibraryBuildData(new FolderInfo(_Dir, PathKind.Absolute));
		data.Libraries.Add(Library("zlib"));
		data.Libraries.Add(Library("Adafruit_GFX"));
		data.Libraries.Add(Library("BLE"));
		// BLE is the one listed in LibrariesToRemove, and it is expected first with "
		// (loading...)" appended, ahead of Adafruit_GFX and zlib in name order.
		data.LibrariesToRemove = new[] { "BLE" };

		// The folder node is built from the result of MbedConfigNodes.Create for this build data,
		// cast to MbedProjectSettings.
		var folder = new LibrariesFolderNode(project, (MbedProjectSettings)MbedConfigNodes.Create(new ProjectAnalysisResult(), data));

		Assert.Equal("Libraries", folder.Label);
		Assert.Equal(new[] { "BLE (loading...)", "Adafruit_GFX", "zlib" }, ((AnalysisResult)folder).Children2.Select(c => c.Label));
	}

	[Fact]
	public void TheTestsFolderShowsBuiltTestsAsTestsTheOthersByTheirStateAndLeavesOutHiddenOnes()
	{
		var project = CreateProject();
		var data = new LibraryBuildData(new FolderInfo(_Dir, PathKind.Absolute));
		// While the data holds no test cases, LibraryDependencyNodes.Create returns null, so there
		// is no Tests folder.
		Assert.Null(LibraryDependencyNodes.Create(new ProjectAnalysisResult(), data, null));

		// Records the state under the test's name in the project's mode settings and returns an
		// entry under TESTS/basic/name. Only a built test gets a node, whose output is
		// BUILD/tests/name.elf.
		ProjectEntry3 Test(string name, MbedTestCaseState state, bool built)
		{
			project.MbedModeSettings.TestCaseStateDictionary[name] = state;
			var path = Path.Combine(_Dir, "TESTS", "basic", name);
			var node = built ? new CodeModel2.ItemTreeNode { Output = new FolderInfo(_Dir, PathKind.Absolute).CreateEntry("BUILD/tests/" + name + ".elf") } : null;
			return new ProjectEntry3 { TestCase = new MbedTestCase { Name = name, FullPath = path }, Node = node };
		}
		// Expected labels: blinky (enabled, built) shows its name, uart (enabled, not built) gets
		// " (loading...)", timer (disabled, built) shows its canonical full path, and legacy
		// (hidden) is left out.
		data.TestCases = new List<ProjectEntry3>
		{
			Test("blinky", MbedTestCaseState.Enabled, true),
			Test("uart", MbedTestCaseState.Enabled, false),
			Test("timer", MbedTestCaseState.Disabled, true),
			Test("legacy", MbedTestCaseState.Hidden, true),
		};

		// The project itself turns the created item into a node, with a null serializer.
		var folder = (AnalysisResult)project.CreateNodeFor(LibraryDependencyNodes.Create(new ProjectAnalysisResult(), data, null), null);

		Assert.Equal("Tests", folder.Label);
		Assert.Equal(new[] { "blinky", "uart (loading...)", PathUtil2.Canonicalize(Path.Combine(_Dir, "TESTS", "basic", "timer")) }, folder.Children2.Select(c => c.Label));
	}

	/// <summary>
	/// A library removed from the project but kept on disk: no mbed command runs, so the checkout
	/// keeps its files.
	/// </summary>
	[Fact]
	public void RemovingALibraryFromTheProjectRunsNoMbedCommand()
	{
		var project = CreateProject();
		// BLE.lib is written empty so the final assertion can check that it still exists after
		// RemoveLibrary.
		File.WriteAllText(Path.Combine(_Dir, "BLE.lib"), "");
		var previousRunner = AppHost.ActionRunner;
		// A console action runner with default settings lets the Python location be set below; the
		// finally block puts the previous runner back for the other tests.
		AppHost.ActionRunner = new AppHost.ConsoleActionRunner(null, new VisualGDBSettings());
		try
		{
			// An empty python.exe in _Dir means the folder given as PythonLocationForMbed does
			// hold a file of that name.
			File.WriteAllText(Path.Combine(_Dir, "python.exe"), "");
			AppHost.ActionRunner.Settings.Common.Tools.PythonLocationForMbed = _Dir;
			// With false as the second argument, BLE.lib is expected to remain on disk afterwards.
			project.CodeModel.RemoveLibrary("BLE", false);
		}
		finally
		{
			AppHost.ActionRunner = previousRunner;
		}
		Assert.True(File.Exists(Path.Combine(_Dir, "BLE.lib")));
	}

	/// <summary>
	/// The mbed property rules: 'mbed' gives the flags that the project adds to the GCC_ARM profile
	/// (no other toolchain), 'app_json' the macros of the program's mbed_app.json.
	/// </summary>
	[Fact]
	public void ThePropertyRulesGiveTheProfileFlagsAndTheMacrosOfMbedAppJson()
	{
		// BuildFlags gets a delta whose added C++ flags are just -fno-rtti, which the 'mbed' rule
		// must return for GCC_ARM and cxx.
		var project = CreateProject();
		((MbedBuildSubsystemSettings)project.ProjectSettings.Build).BuildFlags = new MbedProfile.FlagsDelta { AddedFlags = new MbedProfile.Flags() };
		((MbedBuildSubsystemSettings)project.ProjectSettings.Build).BuildFlags.AddedFlags.Set(MbedFlagsType.cxx, new[] { "-fno-rtti" });
		// mbed_app.json holds two macros and a target override, and only the macros array is
		// expected back from 'app_json'.
		File.WriteAllText(Path.Combine(_Dir, "mbed_app.json"), "{ \"macros\": [ \"MBED_TRACE=1\", \"NDEBUG\" ], \"target_overrides\": { \"*\": { \"platform.stdio-baud-rate\": 115200 } } }");

		var rules = new MbedDescriptors();
		var pool = new MbedConfiguration.Pool(project);
		// Each rewrite result must hold exactly one register whose value is an array holder;
		// Single throws on zero or several.
		string[] Items(VariableModel.IVariableSource source) => ((VariableModel.IArrayHolder)source.Registers.Single().Value).Items;

		Assert.Equal(new[] { "-fno-rtti" }, Items(rules.GetStatement("mbed").Rewrite(pool, null, new CommandArguments { Values = new[] { "GCC_ARM", "cxx" } }, default, false)));
		// For ARMC6 the rule throws a plain Exception, and Assert.Throws accepts only that exact
		// type, not a subclass.
		Assert.Throws<Exception>(() => rules.GetStatement("mbed").Rewrite(pool, null, new CommandArguments { Values = new[] { "ARMC6", "cxx" } }, default, false));
		Assert.Equal(new[] { "MBED_TRACE=1", "NDEBUG" }, Items(rules.GetStatement("app_json").Rewrite(pool, null, new CommandArguments(), default, false)));
	}
}

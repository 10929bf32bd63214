/*
 * Builds a fake mbed build output in a temporary folder and checks how the project tree reader
 * turns command-dumper records into a code model. The records mix "arguments" arrays and "command"
 * strings, and the link record pulls its objects from an @ response file. The second test uses a
 * subclass that makes the snapshot builder callable and checks when IsSnapshotCurrent reports the
 * model as stale. Both tests swap AppHost.ActionRunner for a console runner and restore it in
 * finally, sharing the "AppHost" collection with other tests that change the same static.
 */
using System.IO;
using System.Linq;
using VisualGDB;
using VisualGDB.ExternalProjectSubsystems.Embedded.mbed;
using Xunit;

/// <summary>
/// The code model of an mbed build as the query reads it from the command dumper's records: the
/// compiled sources go to the target that links their objects, the program is the primary target
/// with its link arguments (response files read), and the macros of its sources are kept.
/// </summary>
[Collection("AppHost")]
public class MbedCodeModelTests
{
	[Fact]
	public void TheProgramLinksTheObjectsItsSourcesWereCompiledTo()
	{
		// A fixed folder name, so leftovers from an earlier run are deleted before the files are
		// written again.
		string dir = Path.Combine(Path.GetTempPath(), "MbedCodeModelTests");
		if (Directory.Exists(dir))
			Directory.Delete(dir, true);
		Directory.CreateDirectory(Path.Combine(dir, "BUILD"));
		// The response file that the link record names as "@BUILD/.link_files.txt". It lists the
		// objects that make up the program.
		File.WriteAllText(Path.Combine(dir, "BUILD", ".link_files.txt"), "BUILD/main.o BUILD/lib.o");
		string dump = Path.Combine(dir, "dump.json");
		// Backslashes in a Windows path must be doubled to be valid inside a JSON string literal.
		string d = dir.Replace("\\", "\\\\");
		// Four records: main.cpp compiled with -D macros and "-I inc", lib.c given as a command
		// string, unused.c compiled but never linked, and the link producing BUILD/app.elf.
		File.WriteAllText(dump, "[" +
			"{\"directory\": \"" + d + "\", \"arguments\": [\"arm-none-eabi-gcc\", \"-c\", \"-DMBED_CONF_PLATFORM_STDIO_BAUD_RATE=115200\", \"-DTARGET_K64F\", \"-I\", \"inc\", \"main.cpp\", \"-o\", \"BUILD/main.o\"]}," +
			"{\"directory\": \"" + d + "\", \"command\": \"arm-none-eabi-gcc -c lib.c -o BUILD/lib.o\"}," +
			"{\"directory\": \"" + d + "\", \"command\": \"arm-none-eabi-gcc -c unused.c -o BUILD/unused.o\"}," +
			"{\"directory\": \"" + d + "\", \"arguments\": [\"arm-none-eabi-gcc\", \"-T\", \"BUILD/linker.ld\", \"@BUILD/.link_files.txt\", \"-o\", \"BUILD/app.elf\"]}" +
			"]");

		var settings = new VisualGDBProjectSettings2
		{
			Project = new MbedProjectSubsystemSettings(),
			Build = new MbedBuildSubsystemSettings(),
			SavedFileName = Path.Combine(dir, "app.vgdbsettings"),
		};
		var previousRunner = AppHost.ActionRunner;
		AppHost.ActionRunner = new AppHost.ConsoleActionRunner(null, new VisualGDBSettings());
		try
		{
			using (var context = new PathSegments(settings, null, null, PathSegments.ContextKind.Default, ContextFlags.None, null))
			{
				var handle = context.GetSubsystem<MbedService>(true).OpenProject(context, false);
				var result = new ProjectTreeReader(new ProjectFileReader(dump), handle).Read("BUILD", "obj", null);

				// The primary target is the link output "BUILD/app.elf", resolved against the
				// record's directory.
				Assert.Equal(Path.Combine(dir, "BUILD", "app.elf"), result.PrimaryTarget.FullPath);
				// Only main.o and lib.o are listed in the response file, so the inputs are
				// main.cpp and lib.c, in that order.
				Assert.Equal(new[] { "main.cpp", "lib.c" }, result.PrimaryTarget.Inputs.Select(i => Path.GetFileName(i.Compilation.Location.FullPath)).ToArray());
				// "BUILD/main.o" appears only in the response file, so this shows the @ file was
				// read into the linker arguments.
				Assert.Contains("BUILD/main.o", result.PrimaryTarget.LinkerArguments);
				// No target links unused.o, so unused.c is left as the only loose source of the
				// code model.
				Assert.Equal("unused.c", Path.GetFileName(result.CodeModel.Sources.Single().Entry.FullPath));
				// "-DMBED_CONF_PLATFORM_STDIO_BAUD_RATE=115200" is split at "=" into the macro
				// name and its value.
				Assert.Equal("115200", result.Macros["MBED_CONF_PLATFORM_STDIO_BAUD_RATE"]);
				Assert.Null(result.Directory);

				// The first input's command line parses to a single item, the include directory
				// given as a separate argument after "-I".
				var includes = new Dravidor.ProjectSystems.CodeModel.Reconstructed.CodeModelEntry(null).ParseCommandLine(result.PrimaryTarget.Inputs[0].Compilation.FlagSets[0].CommandLine, false).Items;
				Assert.Equal("inc", includes.Single().Value);
			}
		}
		finally
		{
			AppHost.ActionRunner = previousRunner;
		}
	}

	/// <summary>
	/// MbedBuildSystem's snapshot as the project takes it to decide whether the code model is to be
	/// read again: exposed for the test.
	/// </summary>
	class SnapshotProbe : MbedBuildSystem
	{
		public SnapshotProbe(MbedProjectSubsystem subsystem, PathSegments context) : base(subsystem, null, context, false, false)
		{
		}

		/// <summary>
		/// Writes a snapshot for an empty set of analysis results. IsSnapshotCurrent is called with
		/// that same empty set below.
		/// </summary>
		public void Save(string file) => BuildSnapshot(new ProjectAnalysisResult[0], file);
	}

	[Fact]
	public void TheModelIsReadAgainWhenAFileThatMbedReadsChangesButNotForOtherFiles()
	{
		string dir = Path.Combine(Path.GetTempPath(), "MbedSnapshotTests");
		if (Directory.Exists(dir))
			Directory.Delete(dir, true);
		Directory.CreateDirectory(Path.Combine(dir, "lib"));
		// A mix of files: main.cpp, mbed_app.json, mbed-os.lib and lib/driver.h are expected to
		// count for the snapshot, while README.md and lib/notes.txt are not.
		string[] files = { "main.cpp", "mbed_app.json", "README.md", "lib/driver.h", "lib/notes.txt", "mbed-os.lib" };
		foreach (var f in files)
		{
			File.WriteAllText(Path.Combine(dir, f), "");
			// All files share one fixed timestamp, so each later change to a timestamp is a change
			// the snapshot can detect.
			File.SetLastWriteTimeUtc(Path.Combine(dir, f), new System.DateTime(2020, 1, 1, 0, 0, 0, System.DateTimeKind.Utc));
		}

		var settings = new VisualGDBProjectSettings2
		{
			Project = new MbedProjectSubsystemSettings(),
			Build = new MbedBuildSubsystemSettings(),
			SavedFileName = Path.Combine(dir, "app.vgdbproj"),
		};
		var previousRunner = AppHost.ActionRunner;
		AppHost.ActionRunner = new AppHost.ConsoleActionRunner(null, new VisualGDBSettings());
		try
		{
			var project = new MbedProjectSubsystem(new ExternalProjectImages(), settings);
			var info = new VisualGDB.Backend.Subsystems.IDELevelProjectInfoForBuilding { ExplicitPlatformName = "K64F", ConfigurationNameOverride = "Debug" };
			using (var context = new PathSegments(settings, null, null, PathSegments.ContextKind.Default, ContextFlags.None, info))
			{
				var query = new SnapshotProbe(project, context);
				string snapshot = Path.Combine(dir, "snapshot.txt");
				query.Save(snapshot);
				var results = new ProjectAnalysisResult[0];
				// Right after saving, the snapshot matches the files.
				Assert.True(query.IsSnapshotCurrent(results, snapshot, default));

				foreach (var other in new[] { "README.md", "lib/notes.txt" })
					File.SetLastWriteTimeUtc(Path.Combine(dir, other), new System.DateTime(2021, 1, 1, 0, 0, 0, System.DateTimeKind.Utc));
				Assert.True(query.IsSnapshotCurrent(results, snapshot, default));

				foreach (var read in new[] { "mbed_app.json", "lib/driver.h", "mbed-os.lib" })
				{
					File.SetLastWriteTimeUtc(Path.Combine(dir, read), new System.DateTime(2021, 1, 1, 0, 0, 0, System.DateTimeKind.Utc));
					Assert.False(query.IsSnapshotCurrent(results, snapshot, default));
					// Saving again after each stale result takes a new baseline, so each file is
					// shown to make the snapshot stale on its own.
					query.Save(snapshot);
				}

				// A new file in a folder that is already tracked also makes the snapshot stale,
				// even though no existing timestamp changed.
				File.WriteAllText(Path.Combine(dir, "lib", "new.c"), "");
				Assert.False(query.IsSnapshotCurrent(results, snapshot, default));
			}
		}
		finally
		{
			AppHost.ActionRunner = previousRunner;
		}
	}
}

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
		string dir = Path.Combine(Path.GetTempPath(), "MbedCodeModelTests");
		if (Directory.Exists(dir))
			Directory.Delete(dir, true);
		Directory.CreateDirectory(Path.Combine(dir, "BUILD"));
		File.WriteAllText(Path.Combine(dir, "BUILD", ".link_files.txt"), "BUILD/main.o BUILD/lib.o");
		string dump = Path.Combine(dir, "dump.json");
		string d = dir.Replace("\\", "\\\\");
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

				Assert.Equal(Path.Combine(dir, "BUILD", "app.elf"), result.PrimaryTarget.FullPath);
				Assert.Equal(new[] { "main.cpp", "lib.c" }, result.PrimaryTarget.Inputs.Select(i => Path.GetFileName(i.Compilation.Location.FullPath)).ToArray());
				Assert.Contains("BUILD/main.o", result.PrimaryTarget.LinkerArguments);
				Assert.Equal("unused.c", Path.GetFileName(result.CodeModel.Sources.Single().Entry.FullPath));
				Assert.Equal("115200", result.Macros["MBED_CONF_PLATFORM_STDIO_BAUD_RATE"]);
				Assert.Null(result.Directory);

				var includes = new Dravidor.ProjectSystems.CodeModel.Reconstructed.CodeModelEntry(null).ParseCommandLine(result.PrimaryTarget.Inputs[0].Compilation.FlagSets[0].CommandLine, false).Items;
				Assert.Equal("inc", includes.Single().Value);
			}
		}
		finally
		{
			AppHost.ActionRunner = previousRunner;
		}
	}
}

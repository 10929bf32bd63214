/*
 * An Arduino project's build pieces are exercised inside a per-instance temporary folder. The
 * tests cover the up-to-date checklist written from the sketch's dependency file, the flag rules
 * that read and write extra compiler and linker flags, and the SPIFFS image placement. They also
 * cover the memory sizes and compiler read from board properties. xUnit creates a new instance per
 * test, so each test gets its own _Dir, and Dispose removes it afterwards. CreateContext only
 * creates the folder, and each test writes the files it needs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VisualGDB;
using VisualGDB.ExternalProjectSubsystems.Embedded.Arduino;
using Xunit;

public class ArduinoProjectTests : IDisposable
{
	/// <summary>
	/// The name is a GUID per instance. The folder itself exists only once CreateContext or a test
	/// creates it.
	/// </summary>
	readonly string _Dir = Path.Combine(Path.GetTempPath(), "arduino-project-" + Guid.NewGuid().ToString("N"));

	public void Dispose()
	{
		// Delete failures are swallowed, so a leftover file cannot turn a passed test into a
		// failure during cleanup.
		try
		{
			Directory.Delete(_Dir, true);
		}
		catch
		{
		}
	}

	PathSegments CreateContext()
	{
		Directory.CreateDirectory(_Dir);
		var settings = new VisualGDBProjectSettings2
		{
			Project = new ArduinoProjectSubsystemSettings { ProjectModeSettings = new ArduinoProjectModeSettings { MainSketchFile = "Blink.ino" } },
			Build = new ArduinoBuildSubsystemSettings { OutputSubdirectory = "Out" },
		};
		// SavedFileName places the project in _Dir, which is what $(ProjectDir) and the build
		// directory resolve against.
		settings.SavedFileName = Path.Combine(_Dir, "Blink.vgdbproj");
		return new PathSegments(settings, null, null, PathSegments.ContextKind.Default, ContextFlags.None, null);
	}

	[Fact]
	public void ABuiltSketchStaysUpToDateUntilOneOfItsFilesChangesOrANewOneAppears()
	{
		using (var context = CreateContext())
		{
			var builder = context.GetSubsystem<ImageBuilder>(true);
			// OutputSubdirectory "Out" puts the build directory at _Dir/Out. The context may give
			// forward slashes, hence the replace before comparing.
			Assert.Equal(Path.Combine(_Dir, "Out"), context.BuildDirectory.Replace('/', Path.DirectorySeparatorChar));
			// The output is the main sketch file name plus .elf, under $(ProjectDir)/Out.
			Assert.Equal("$(ProjectDir)/Out/Blink.ino.elf", builder.GetBuildOutputPath(null, null, null, null));

			File.WriteAllText(context.ProjectSettings.SavedFileName, "<project/>");
			File.WriteAllText(Path.Combine(_Dir, "Blink.ino"), "void setup() {}\nvoid loop() {}\n");
			// Twenty sources are listed in the .d file with backslash-newline continuations.
			// Touching source3 later shows that entries on continued lines are recorded too.
			var sources = Enumerable.Range(0, 20).Select(i => Path.Combine(_Dir, "source" + i + ".cpp")).ToArray();
			foreach (var source in sources)
				File.WriteAllText(source, "int x;\n");
			Directory.CreateDirectory(Path.Combine(context.BuildDirectory, "sketch"));
			// This make-style dependency file for the sketch, in the build directory's sketch
			// folder, names the files whose times the checklist records.
			File.WriteAllText(Path.Combine(context.BuildDirectory, "sketch", "Blink.ino.cpp.d"), "Blink.ino.cpp.o: " + string.Join(" \\\n ", sources) + "\n");

			ArduinoProject.UpToDateChecker.CreateUpToDateChecklist(context.BuildDirectory, context);
			Assert.True(ArduinoProject.UpToDateChecker.IsChecklistUpToDate(context.BuildDirectory));

			// Moving one listed file's write time a minute ahead is enough to make the checklist
			// outdated.
			File.SetLastWriteTime(Path.Combine(_Dir, "source3.cpp"), DateTime.Now.AddMinutes(1));
			Assert.False(ArduinoProject.UpToDateChecker.IsChecklistUpToDate(context.BuildDirectory));

			// After the checklist is rebuilt, a new .cpp in the project folder, listed in no
			// dependency file, also makes it outdated.
			ArduinoProject.UpToDateChecker.CreateUpToDateChecklist(context.BuildDirectory, context);
			Assert.True(ArduinoProject.UpToDateChecker.IsChecklistUpToDate(context.BuildDirectory));
			File.WriteAllText(Path.Combine(_Dir, "extra.cpp"), "int y;\n");
			Assert.False(ArduinoProject.UpToDateChecker.IsChecklistUpToDate(context.BuildDirectory));
		}
	}

	[Fact]
	public void AChecklistCutShortCountsAsOutdated()
	{
		Directory.CreateDirectory(_Dir);
		string checklist = Path.Combine(_Dir, "UpToDateChecklist.db"), source = Path.Combine(_Dir, "Blink.ino");
		File.WriteAllText(source, "void setup() {}\n");
		// A valid checklist is written directly: one record of Blink.ino with its current write
		// time, saved under the name the checker reads from the folder.
		var database = new FenteRel.FastDependencyDatabase(FenteRel.FastDependencyDatabase.DependencyRecordSource.None);
		database.AddRecord(source, File.GetLastWriteTime(source));
		database.Save(checklist, false, true);

		// Cutting the last four bytes off must read as outdated rather than fail. The zero-length
		// file below checks the same.
		using (var stream = new FileStream(checklist, FileMode.Open))
			stream.SetLength(stream.Length - 4);
		Assert.False(ArduinoProject.UpToDateChecker.IsChecklistUpToDate(_Dir));

		File.WriteAllBytes(checklist, new byte[0]);
		Assert.False(ArduinoProject.UpToDateChecker.IsChecklistUpToDate(_Dir));
	}

	[Fact]
	public void TheSketchFlagRulesEditTheProjectsExtraCompilerAndLinkerFlags()
	{
		Directory.CreateDirectory(_Dir);
		var settings = new VisualGDBProjectSettings2
		{
			Project = new ArduinoProjectSubsystemSettings { ProjectModeSettings = new ArduinoProjectModeSettings { MainSketchFile = "Blink.ino" } },
			Build = new ArduinoBuildSubsystemSettings { ExtraCompilerFlags = new[] { "-ggdb" } },
		};
		settings.SavedFileName = Path.Combine(_Dir, "Blink.vgdbproj");
		var project = new ArduinoProject(new ExternalProjectImages(), settings);
		// With no board set in the settings, the project offers a Debug and a Release
		// configuration for Arduino Uno.
		Assert.Equal(new[] { "Debug|Arduino Uno", "Release|Arduino Uno" }, project.Boards.Configurations.Cast<ArduinoProject.ArduinoConfiguration>().Select(c => c.Name));

		var router = new ArduinoFlagsProvider();
		var source = new ArduinoRules.Source(project);
		// Rewriting each rule gives a variable model whose array holder is live: Items reads the
		// flags from the project's build settings.
		var cflags = (VariableModel.IArrayHolder)router.GetStatement("arduino_cflags").Rewrite(source, null, new CommandArguments(), default(IRewriteLogger), false).GetVariables(null);
		var ldflags = (VariableModel.IArrayHolder)router.GetStatement("arduino_ldflags").Rewrite(source, null, new CommandArguments(), default(IRewriteLogger), false).GetVariables(null);
		Assert.Equal(new[] { "-ggdb" }, cflags.Items);
		Assert.Empty(ldflags.Items);

		// Setting Items writes back. Only ExtraLinkerFlags changes, ExtraCompilerFlags keeps
		// -ggdb, and the project file on disk is saved with the new flag.
		ldflags.Items = new[] { "-Wl,--gc-sections" };
		var saved = (ArduinoBuildSubsystemSettings)settings.Build;
		Assert.Equal(new[] { "-Wl,--gc-sections" }, saved.ExtraLinkerFlags);
		Assert.Equal(new[] { "-ggdb" }, saved.ExtraCompilerFlags);
		Assert.Contains("-Wl,--gc-sections", File.ReadAllText(settings.SavedFileName));
	}

	[Fact]
	public void TheSpiffsImageTakesItsPlaceFromTheBoardOrFromThePartitionTable()
	{
		using (var context = CreateContext())
		{
			var builder = context.GetSubsystem<ImageBuilder>(true);
			// ESP8266-style properties: start 0x300000 and end 0x3FB000 give offset 0x300000 and
			// size 0x3FB000 - 0x300000 = 0xFB000. The tool path goes through the indirect
			// runtime.tools.mkspiffs.path reference.
			var esp8266 = new Dictionary<string, string>
			{
				["build.spiffs_start"] = "0x300000",
				["build.spiffs_end"] = "0x3FB000",
				["build.spiffs_blocksize"] = "8192",
				["runtime.tools.mkspiffs.path"] = "{runtime.tools.mkspiffs-2.5.0.path}",
				["runtime.tools.mkspiffs-2.5.0.path"] = @"C:\tools\mkspiffs",
			};
			var image = builder.CreateImageDescriptor(context, esp8266);
			Assert.Null(image.Error);
			// mkspiffs.exe is appended to the resolved tool directory.
			Assert.Equal(@"C:\tools\mkspiffs" + Path.DirectorySeparatorChar + "mkspiffs.exe", image.ToolPath);
			Assert.Equal(0x300000, image.Offset);
			Assert.Equal(0xFB000, image.Size);
			Assert.Equal("Blink.spiffs.bin", image.FileName);
			var command = image.CreateBuildCommand();
			// The arguments are: -c the project's data folder, -b the 8192 block size, -p a page
			// size of 256, -s the size printed in decimal (1028096), then the image path.
			Assert.Equal(string.Format("-c \"{0}\" -b 8192 -p 256 -s {1} \"{2}\"", Path.Combine(_Dir, "data"), 0xFB000, image.ImagePath), command.Arguments);

			string platform = Path.Combine(_Dir, "esp32");
			Directory.CreateDirectory(Path.Combine(platform, "tools", "partitions"));
			File.WriteAllText(Path.Combine(platform, "tools", "partitions", "default.csv"), "# Name, Type, SubType, Offset, Size\nnvs, data, nvs, 0x9000, 0x5000\napp0, app, ota_0, 0x10000, 0x140000\nspiffs, data, spiffs, 0x290000, 0x170000\n");
			var esp32 = new Dictionary<string, string> { ["build.partitions"] = "default", ["runtime.platform.path"] = platform };
			image = builder.CreateImageDescriptor(context, esp32);
			// No mkspiffs path is given for this board, so ToolPath is null and building the
			// command throws.
			Assert.Null(image.ToolPath);
			Assert.Equal(0x290000, image.Offset);
			Assert.Equal(0x170000, image.Size);
			Assert.Throws<Exception>(() => image.CreateBuildCommand());

			esp32["build.partitions"] = "missing";
			// A partition table name with no CSV file yields a descriptor with Error set, rather
			// than an exception.
			Assert.NotNull(builder.CreateImageDescriptor(context, esp32).Error);
			// An AVR board carries none of the SPIFFS properties, so SPIFFS is not supported for
			// it.
			Assert.False(ImageBuilder.IsSpiffsSupported(new Dictionary<string, string> { ["build.mcu"] = "atmega328p" }));
		}
	}

	/// <summary>
	/// The build and debug settings of an Arduino project take the board's memory limits and its
	/// compiler from the board properties that ArduinoDeviceIDRules.xml beside the core names.
	/// </summary>
	[Fact]
	public void BoardPropertiesGiveTheMemorySizesAndTheCompiler()
	{
		// upload.maximum_size gives flash and upload.maximum_data_size gives RAM. The
		// {runtime.tools.avr-gcc.path} reference is expanded into the binary directory,
		// /opt/avr/bin/. The prefix is compiler.c.cmd with its trailing gcc removed: avr-gcc gives
		// avr-.
		var info = ArduinoProject.CreateProjectIdeInfo(new Dictionary<string, string>
		{
			["upload.maximum_size"] = "32256",
			["upload.maximum_data_size"] = "2048",
			["compiler.c.cmd"] = "avr-gcc",
			["compiler.path"] = "{runtime.tools.avr-gcc.path}/bin/",
			["runtime.tools.avr-gcc.path"] = "/opt/avr",
		}, null);

		Assert.Equal(32256, info.FLASHSize);
		Assert.Equal(2048, info.RAMSize);
		Assert.Equal("avr-", info.ToolchainPrefix);
		Assert.Equal("/opt/avr/bin/", info.ToolchainBinaryDir);
	}
}

/*
 * Writes a small CMakeLists.txt into a fresh temporary directory and reads its targets and flags
 * through CMakeScriptReader. It then applies overrides, saves, and opens the script again to check
 * that the overridden values read back while the untouched flags, the comment and the target order
 * stay as they were. The first reader is given the directory and the second the file path itself.
 * The finally block removes the directory whether or not an assertion fails.
 */
using System;
using System.IO;
using VisualGDB.Backend.Subsystems.Build.CMake;
using Xunit;

public class CMakeScriptReaderTests
{
	[Fact]
	public void ReadsTargetsAndFlagsAndSavesOverridesThatReadBack()
	{
		// A GUID-named directory keeps concurrent runs from writing to the same script.
		string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
		Directory.CreateDirectory(dir);
		try
		{
			File.WriteAllText(Path.Combine(dir, "CMakeLists.txt"), string.Join("\n",
				"cmake_minimum_required(VERSION 2.7)",
				"project(demo)",
				"set(CMAKE_C_FLAGS \"-Wall\")",
				"set(CMAKE_C_FLAGS_DEBUG \"-O0 -g\")",
				"include_directories(inc ${CMAKE_SYSROOT}/usr/include)",
				"add_definitions(-DBOARD=2)",
				"# the library",
				"add_library(util SHARED util.c)",
				"add_executable(app main.c)",
				"target_link_libraries(app -Llib -lm)",
				""));

			using (var reader = new CMakeScriptReader(dir, null))
			{
				// Targets come back in the order they are declared, so util from add_library comes
				// before app from add_executable.
				Assert.Equal(new[] { "util", "app" }, reader.EnumTargets());
				Assert.True(reader.FindTarget("util").IsSharedLibrary);
				Assert.Equal("add_executable", reader.FindTarget("app").Command.Name);
				// An unknown name gives null from FindTarget; GetTarget is what the link-flag
				// checks use.
				Assert.Null(reader.FindTarget("other"));
				Assert.Equal(new[] { "-Llib", "-lm" }, reader.GetTarget("app").LinkerFlags);
				// The "Debug" configuration reads the value set for CMAKE_C_FLAGS_DEBUG, not the
				// common CMAKE_C_FLAGS.
				Assert.Equal("-O0 -g", reader.GetConfigFlags("Debug").CFLAGS);
				var common = reader.GetCommonSettings();
				Assert.Equal("-Wall", common.CFLAGS);
				// The -DBOARD=2 argument of add_definitions reads back as the macro BOARD=2,
				// without its -D.
				Assert.Equal(new[] { "BOARD=2" }, common.PreprocessorMacros);

				// "src dir" holds a space, and the check after saving expects it to read back as a
				// single entry.
				common.IncludeDirectories = new[] { "inc", "src dir" };
				reader.ApplyOverrides(common, "Release", new CMakeScriptReader.ConfigFlags { CFLAGS = "-O2" }, "app",
					new CMakeScriptReader.TargetSettings { LinkerFlags = new[] { "-lpthread" } });
				// xUnit's Assert.Throws matches the exact type, so an override for a target the
				// script lacks must throw a plain Exception.
				Assert.Throws<Exception>(() => reader.ApplyOverrides(null, null, default(CMakeScriptReader.ConfigFlags), "other", new CMakeScriptReader.TargetSettings()));
				reader.Save(false);
			}

			string text = File.ReadAllText(Path.Combine(dir, "CMakeLists.txt"));
			Assert.Contains("# the library", text);
			using (var reader = new CMakeScriptReader(Path.Combine(dir, "CMakeLists.txt"), null))
			{
				Assert.Equal(new[] { "-lpthread" }, reader.GetTarget("app").LinkerFlags);
				Assert.Equal("-O2", reader.GetConfigFlags("Release").CFLAGS);
				// Overriding the Release flags leaves the Debug flags as they were.
				Assert.Equal("-O0 -g", reader.GetConfigFlags("Debug").CFLAGS);
				Assert.Equal(new[] { "inc", "src dir" }, reader.GetCommonSettings().IncludeDirectories);
				Assert.Equal(new[] { "util", "app" }, reader.EnumTargets());
			}
		}
		finally
		{
			Directory.Delete(dir, true);
		}
	}
}

/*
 * Calls the wizard's CMakeLists.txt writer three times on one temporary folder, and each run
 * overwrites the file: first with no core subfolders, then with two, then with an empty list.
 * During the test the shared action runner is swapped for a console one. The finally block
 * restores the runner and deletes the folder.
 */
using System.IO;
using BSPEngine;
using VisualGDB;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.Wizard.Embedded;
using Xunit;

/// <summary>
/// The CMakeLists.txt that the IXVIRO32CubeMX wizard writes for its CubeMX project: one BSP and
/// executable for a single-core project, one BSP alias and executable per core subfolder.
/// </summary>
[Collection("AppHost")]
public class Ixviro32CubeMxWizardTests
{
	class Wizard : Ixviro32CubeMxProjectWizard
	{
		/// <summary>
		/// Calls WriteCMakeListsFile with fresh project settings and the .elf extension, so the
		/// test only varies the folder, name, state and profile.
		/// </summary>
		public void Write(string dir, string name, EmbeddedWizardState state, EmbeddedProfile profile) => WriteCMakeListsFile(dir, name, state, new VisualGDBProjectSettings2(), ".elf", null, profile);
	}

	[Fact]
	public void WritesOneExecutablePerCoreSubfolder()
	{
		var dir = Path.Combine(Path.GetTempPath(), "cubemx-" + Path.GetRandomFileName());
		Directory.CreateDirectory(dir);
		var previousRunner = AppHost.ActionRunner;
		AppHost.ActionRunner = new AppHost.ConsoleActionRunner(null, new VisualGDBSettings());
		try
		{
			var profile = new EmbeddedProfile { BspID = "com.example.bsp.stm32" };
			var state = new EmbeddedWizardState();
			state.MCUSettings.ConfigurableProjectFileName = "Blink.ioc";
			new Wizard().Write(dir, "Blink", state, profile);
			string single = File.ReadAllText(Path.Combine(dir, "CMakeLists.txt"));
			Assert.StartsWith("cmake_minimum_required(VERSION 3.15)", single);
			Assert.Contains("project(Blink LANGUAGES C CXX ASM)", single);
			Assert.Contains("find_bsp(ID com.example.bsp.stm32 SOURCE_PROJECT Blink.ioc)", single);
			// Line endings are normalised so that NAME Blink followed directly by a newline picks
			// out the plain executable, not Blink_CM4 or Blink_CM7.
			Assert.Contains("add_bsp_based_executable(NAME Blink\n", single.Replace("\r\n", "\n"));

			state.MCUSettings.ConfigurableProjectSubdirectories = new[] { "CM7", "CM4" };
			new Wizard().Write(dir, "Blink", state, profile);
			string dual = File.ReadAllText(Path.Combine(dir, "CMakeLists.txt"));
			// Each subfolder gets its own find_bsp with the alias BSP_ plus the folder name, and
			// its own executable named Blink_ plus the folder name. CM7 gives BSP_CM7, and CM4
			// gives Blink_CM4 bound to BSP_CM4.
			Assert.Contains("find_bsp(ID com.example.bsp.stm32 SOURCE_PROJECT Blink.ioc ALIAS BSP_CM7 PROJECT_SUBDIR CM7)", dual);
			Assert.Contains("add_bsp_based_executable(NAME Blink_CM4 BSP_ALIAS BSP_CM4", dual);
			Assert.DoesNotContain("add_bsp_based_executable(NAME Blink\n", dual.Replace("\r\n", "\n"));

			// An empty list of subfolders writes no executable at all.
			state.MCUSettings.ConfigurableProjectSubdirectories = new string[0];
			new Wizard().Write(dir, "Blink", state, profile);
			Assert.DoesNotContain("add_bsp_based_executable", File.ReadAllText(Path.Combine(dir, "CMakeLists.txt")));
		}
		finally
		{
			AppHost.ActionRunner = previousRunner;
			Directory.Delete(dir, true);
		}
	}
}

using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dravidor.GUI.Portable.ModelHelpers;
using VendorSDKManager.Backend.PicoSDK;

/// <summary>
/// The example projects of a PicoSDK (the executables of its examples checkout), and the
/// conversion of one of them into a project of its own.
/// </summary>
public class CMakeConfigurator : IEnableBase
{
	readonly string _ExamplesDirectory;

	public CMakeConfigurator(PicoSDKRulesBase rules, string sdkDirectory)
	{
		_ExamplesDirectory = Path.Combine(sdkDirectory, rules.ExamplesSubdirectory ?? "");
	}

	public string Caption => "No examples found in " + _ExamplesDirectory;

	/// <summary>
	/// Each directory whose CMakeLists.txt adds an executable is an example; its name is its path
	/// below the examples directory.
	/// </summary>
	public SourceEntry[] LoadExamples()
	{
		var result = new List<SourceEntry>();
		if (Directory.Exists(_ExamplesDirectory))
			Collect(_ExamplesDirectory, "", result);
		return result.ToArray();
	}

	static void Collect(string directory, string prefix, List<SourceEntry> result)
	{
		foreach (var dir in Directory.GetDirectories(directory))
		{
			string name = prefix + Path.GetFileName(dir);
			string cmakeLists = Path.Combine(dir, "CMakeLists.txt");
			if (File.Exists(cmakeLists) && File.ReadAllText(cmakeLists).Contains("add_executable("))
				result.Add(new SourceEntry(name, dir));
			else
				Collect(dir, name + "/", result);
		}
	}

	/// <summary>
	/// Copies an example into targetDirectory and makes it a project of its own, named
	/// projectName: its CMakeLists.txt gets the PicoSDK setup that the examples checkout's top-level
	/// file did for it (the SDK comes from PICO_SDK_PATH, as the build environment sets it); the
	/// examples' own helper calls are dropped.
	/// </summary>
	public static void CopyWithRenaming(PicoSDKRulesBase rules, string exampleDirectory, string targetDirectory, string sdkDirectory, string projectName)
	{
		Cleaner.CopyDirectoryTree(exampleDirectory, targetDirectory, null);
		string cmakeLists = Path.Combine(targetDirectory, "CMakeLists.txt");
		var body = File.ReadAllLines(cmakeLists).Where(l => !l.TrimStart().StartsWith("example_auto_set_url("));
		var header = new[]
		{
			"cmake_minimum_required(VERSION 3.13)",
			"include(${PICO_SDK_PATH}/external/pico_sdk_import.cmake)",
			"project(" + projectName + " C CXX ASM)",
			"set(CMAKE_C_STANDARD 11)",
			"set(CMAKE_CXX_STANDARD 17)",
			"pico_sdk_init()",
			"",
		};
		File.WriteAllLines(cmakeLists, header.Concat(body).ToArray());
	}
}

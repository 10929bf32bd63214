using System;
using System.Collections.Generic;
using System.IO;
using BSPEngine;
using VisualGDB.TestEngine;

public static partial class AppHost
{
	/// <summary>
	/// Raised when the installed packages may have changed (after the package manager closes), so
	/// that whoever keeps a list of them reloads it.
	/// </summary>
	public static event Action PackageCatalogChanged;

	public static void RaisePackageCatalogChanged() => PackageCatalogChanged?.Invoke();

	/// <summary>
	/// Where the auxiliary tools (CMake, XMing, ccache, ...) are installed, one folder each.
	/// </summary>
	public static string ToolsDirectory => Path.Combine(DataDirectory, "Tools");

	/// <summary>
	/// Where test framework packages are installed (TESTFW_BASE), one folder per framework ID.
	/// </summary>
	public static string TestFrameworksDirectory => Path.Combine(DataDirectory, "TestFrameworks");

	public enum VariableScope
	{
		System,
		SampleSources,
		ProjectFiles,
	}

	/// <summary>
	/// The variables that the program defines for a scope. System: where the embedded framework
	/// packages and the test frameworks are installed (SYS:EFP_BASE, SYS:TESTFW_BASE), as package
	/// files and project settings name them; SampleSources and ProjectFiles (the files of a test
	/// framework's sample, and those it adds to a project) name the same folders.
	/// </summary>
	public static Dictionary<string, string> GetVariables(VariableScope scope)
	{
		return new Dictionary<string, string>
		{
			["SYS:EFP_BASE"] = FrameworkCatalog.Directories.EFPBase,
			["SYS:TESTFW_BASE"] = FrameworkCatalog.Directories.TestFWBase,
		};
	}

	/// <summary>
	/// The test frameworks installed under TestFrameworksDirectory (a folder each, with its
	/// TestFramework.xml), each with its folder. Read from disk on each call, so that a framework
	/// installed a moment ago is found.
	/// </summary>
	public static List<KeyValuePair<TestFrameworkDefinition, string>> InstalledTestFrameworks()
	{
		var result = new List<KeyValuePair<TestFrameworkDefinition, string>>();
		if (!Directory.Exists(TestFrameworksDirectory))
			return result;

		foreach (var dir in Directory.GetDirectories(TestFrameworksDirectory))
		{
			string file = Path.Combine(dir, "TestFramework.xml");
			if (!File.Exists(file))
				continue;
			try
			{
				var framework = XmlTools.LoadObject<TestFrameworkDefinition>(file, PropertyEntry.EntryTypes);
				if (framework != null)
					result.Add(new KeyValuePair<TestFrameworkDefinition, string>(framework, dir));
			}
			catch (Exception ex)
			{
				Diagnostics2.Log.Error(ex, "failed to load " + file);
			}
		}
		return result;
	}

	/// <summary>
	/// The installed test framework with the given ID and its folder; null (and no folder) when it
	/// is not installed.
	/// </summary>
	public static TestFrameworkDefinition FindTestFramework(string id, out string directory)
	{
		foreach (var framework in InstalledTestFrameworks())
			if (framework.Key.ID == id)
			{
				directory = framework.Value;
				return framework.Key;
			}
		directory = null;
		return null;
	}
}

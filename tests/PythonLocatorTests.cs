using System;
using System.IO;
using BSPEngine;
using VisualGDB;
using VisualGDB.Backend.Packages;
using Xunit;

/// <summary>
/// PythonLocator: which Python serves an SDK's scripts.
/// </summary>
// These tests set the process-wide action runner and data folder, so they do not run side by side.
[Collection("Environment")]
public class PythonLocatorTests
{
	class Sink : ILineSink
	{
		public void WriteMessage(string line) { }
		public void OnFinished() { }
	}

	static string NewTempDirectory()
	{
		string dir = Path.Combine(Path.GetTempPath(), "pytest-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		return dir;
	}

	static string InstallPackagedPython(string version)
	{
		string dir = CustomAuxiliaryPackage.GetInstallDirectory(version);
		Directory.CreateDirectory(dir);
		XmlTools.SaveObject(new InstalledAuxiliaryPackageSummary { PackageID = "python", PackageVersion = version }, Path.Combine(dir, "package.xml"));
		return dir;
	}

	[Fact]
	public void TheChosenFolderComesFirstThenTheNewestPackagedPython()
	{
		string previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
		var previousRunner = AppHost.ActionRunner;
		Environment.SetEnvironmentVariable("XDG_DATA_HOME", NewTempDirectory());
		AppHost.ActionRunner = new AppHost.ConsoleActionRunner(new Sink(), new VisualGDBSettings());
		try
		{
			var locator = new PythonLocator();
			var client = new PythonClientSubsystem.LocalPythonClient("test", null);
			Assert.Null(locator.FindEnvironment(client));

			InstallPackagedPython("3.8.10");
			string newest = InstallPackagedPython("3.11.4");
			// Installing a package changes what the cached (failed) search was keyed by.
			Assert.Equal(newest, locator.FindEnvironment(client).RootPath);

			string chosen = NewTempDirectory();
			File.WriteAllText(Path.Combine(chosen, "python.exe"), "");
			client.PythonLocation = chosen;
			Assert.Equal(chosen, locator.FindEnvironment(client).RootPath);
		}
		finally
		{
			AppHost.ActionRunner = previousRunner;
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", previousDataHome);
		}
	}
}

/*
 * Presents VisualGDB projects to the Visual Studio Test Explorer as test containers. The
 * TestContainers getter walks the solution's projects, loads each project's VisualGDB settings and
 * serializes a VisualGDBTestContainer to a .vgdbtestcontainer file in the project's cached info
 * directory: one per unit-test target, or one for the whole project, plus one more when
 * integration test-set files exist. Each file is returned wrapped in DiscoveredTestContainer,
 * whose comparison on path and timestamps tells Test Explorer whether a container changed. Every
 * completed build raises TestContainersUpdated so the containers are queried again.
 */
using Microsoft.VisualStudio.TestWindow.Extensibility;
using Microsoft.VisualStudio.TestWindow.Extensibility.Model;
using Microsoft.VisualStudio.TestPlatform.ObjectModel;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using Dravidor;
using MeldeTia.Tools;
using System.Linq;
using VisualGDB;
using BSPEngine;
using EnvDTE;
using VisualGDB.Backend.Subsystems;

[Export(typeof(ITestContainerDiscoverer))]
public class VisualGDBTestContainerDiscoverer : ITestContainerDiscoverer
{
	readonly EnvDTE.DTE _DTE;
	EnvDTE.BuildEvents _buildEvents;
	public event EventHandler TestContainersUpdated;

	private class DiscoveredTestContainer : ITestContainer
	{
		readonly ITestContainerDiscoverer _discoverer;
		/// <summary>
		/// Timestamp of the acquired project configuration at discovery; compared second in
		/// CompareTo.
		/// </summary>
		readonly DateTime _sourcePathTimestamp;
		/// <summary>
		/// Last-write times of the test-set files that existed at discovery; a change in any of
		/// them makes two containers compare unequal.
		/// </summary>
		readonly DateTime[] _testFileTimestamps;
		readonly string _sourcePath;

		public DiscoveredTestContainer(ITestContainerDiscoverer discoverer, DateTime sourcePathTimestamp, string sourcePath, string[] testSetFiles)
		{
			_discoverer = discoverer;
			_sourcePathTimestamp = sourcePathTimestamp;
			_sourcePath = sourcePath;
			// Missing files are dropped before times are read, so deleting a file shortens the
			// array and also counts as a change.
			_testFileTimestamps = testSetFiles.EnsureNotNull().Where(f => File.Exists(f)).Select(LastWriteTime).ToArray();
		}

		private static DateTime LastWriteTime(string path)
		{
			try
			{
				return File.GetLastWriteTime(path);
			}
			catch
			{
				// An unreadable timestamp becomes DateTime.MinValue instead of failing discovery.
				return DateTime.MinValue;
			}
		}

		readonly IEnumerable<Guid> _debugEngines = new[] { GDBDebugEngine.EngineGuid };
		public IEnumerable<Guid> DebugEngines => _debugEngines;
		public ITestContainerDiscoverer Discoverer => _discoverer;
		public bool IsAppContainerTestContainer => false;
		public string Source => _sourcePath;
		public FrameworkVersion TargetFramework => FrameworkVersion.None;
		public Architecture TargetPlatform => Architecture.Default;
		/// <summary>
		/// Orders by source path, then by settings timestamp; when both match, returns 0 only if
		/// the test-set time arrays are equal element by element, else 1. Example: same path and
		/// timestamp with test times [t1] against [t2] gives 1. Another container type with the
		/// same source yields -1.
		/// </summary>
		public int CompareTo(ITestContainer other)
		{
			var result = Source.CompareTo(other.Source);
			if (result != 0)
				return result;
			if (!(other is DiscoveredTestContainer tc))
				return -1;
			result = _sourcePathTimestamp.CompareTo(tc._sourcePathTimestamp);
			if (result != 0)
				return result;

			bool differs;
			if (tc._testFileTimestamps == null || _testFileTimestamps == null)
				differs = tc._testFileTimestamps != _testFileTimestamps;
			else
				differs = !_testFileTimestamps.SequenceEqual(tc._testFileTimestamps);

			return differs ? 1 : 0;
		}

		public IDeploymentData DeployAppContainer()
		{
			return null;
		}
		/// <summary>
		/// All fields are readonly and set in the constructor, so the instance serves as its own
		/// snapshot.
		/// </summary>
		public ITestContainer Snapshot() => this;

	}

	[ImportingConstructor]
	public VisualGDBTestContainerDiscoverer()
	{
		_DTE = Microsoft.VisualStudio.Shell.ServiceProvider.GlobalProvider.GetService(typeof(DTE)) as DTE;
		var events = _DTE.Events as EnvDTE80.Events2;
		if (events != null)
			_buildEvents = events.BuildEvents; //Keep a strong reference
		if (_buildEvents != null)
			_buildEvents.OnBuildDone += BuildOrCleanCompletionHandler;
	}

	/// <summary>
	/// Returns "???" when reading FullName throws, so logging a failure cannot throw in turn.
	/// </summary>
	static string SafeGetProjectName(IProjectInfo project)
	{
		try
		{
			return project.FullName;
		}
		catch (Exception)
		{
			return "???";
		}
	}

	public IEnumerable<ITestContainer> TestContainers
	{
		get
		{
			var result = new List<ITestContainer>();
			try
			{
				var timer = DateTime.Now;
				foreach (var project in AppHost.Instance.SolutionInfo.EnumerateProjects(true))
				{
					// Only paths that exist as files are kept; a non-empty result marks the
					// project as having integration tests.
					var testSetSearchDirs = project.GetPropertyValues("").EnsureNotNull().Where(x => File.Exists(x)).ToArray();
					try
					{
						var settingsFile = project.GetSettingsFileInfo(null);
						bool hasIntegrationTests = testSetSearchDirs.Length > 0;
						var settings = VisualGDBProjectConfiguration.LoadSettings(settingsFile);

						// Projects without loadable VisualGDB settings contribute no containers.
						if (settings == null)
							continue;

						var projectInfo = LaunchSettingsFactory.CreateProjectInfo(project, settings);

						var baseContainer = new VisualGDBTestContainer
						{
							SettingsFile = settingsFile.SettingsFile,
							ExtendedInfo = projectInfo,
							TestSetFiles = testSetSearchDirs
						};

						// The integration container is written first with the test-set files;
						// clearing them afterwards makes the following containers omit them and
						// the "_integration" name suffix.
						if (hasIntegrationTests)
						{
							CreateTestContainerForTarget(result, project, settings, baseContainer, null);
							baseContainer.TestSetFiles = null;
						}


						// When the native project reports unit-test targets, one container per
						// target is made and the single untargeted container is skipped.
						if (project.NativeProject is IVCUnitTestTargetProvider multiTarget)
						{
							var targets = multiTarget.GetUnitTestTargets();
							if (targets != null && targets.Length > 0)
							{
								foreach (var target in targets)
									CreateTestContainerForTarget(result, project, settings, baseContainer, target);
								continue;
							}
						}

						CreateTestContainerForTarget(result, project, settings, baseContainer, null);
					}
					catch (Exception ex)
					{
						// A failure in one project is logged and discovery moves on to the next
						// project.
						Diagnostics2.Log.Error(ex, "Test dicovery for " + SafeGetProjectName(project) + " failed");
					}
				}
				var msecTaken = DateTime.Now - timer;
				if (msecTaken.TotalMilliseconds > 500)
					Diagnostics2.Log.Info($"Warning: test discovery took {msecTaken.TotalMilliseconds:F0} msec");
			}
			catch (Exception x)
			{
				Diagnostics2.Log.Error(x, "Project enumeration for test discovery failed");
			}
			return result;
		}
	}

	/// <summary>
	/// Sets Target on the shared baseContainer before serializing, so each call writes the target
	/// it was given.
	/// </summary>
	void CreateTestContainerForTarget(List<ITestContainer> result, IProjectInfo project, VisualGDBProjectSettings2 settings, VisualGDBTestContainer baseContainer, UnitTestTargetInfo target)
	{
		baseContainer.Target = target;
		// If no configuration can be acquired, nothing is added for this target.
		using (var diag = VisualGDBProjectConfiguration.WeakAcquire(settings, baseContainer, true))
		{
			if (diag != null)
			{
				// Example: project "App", target suffix "_x" and no test-set files give
				// "App_x.vgdbtestcontainer"; a null target with test-set files gives
				// "App_integration.vgdbtestcontainer".
				var diagFile = Path.Combine(diag.CachedInfoDirectory, project.Name2 + target?.Suffix + (baseContainer.TestSetFiles.IsNullOrEmpty() ? "" : "_integration") + ".vgdbtestcontainer");
				var bytes = XmlTools.SaveObjectToByteArray(baseContainer);

				// The file is rewritten only when its bytes differ from the new serialization.
				if (!File.Exists(diagFile) || !File.ReadAllBytes(diagFile).SequenceEqual(bytes))
				{
					Directory.CreateDirectory(Path.GetDirectoryName(diag.CachedInfoDirectory));
					File.WriteAllBytes(diagFile, bytes);
				}

				result.Add(new DiscoveredTestContainer(this, diag.Timestamp, diagFile, baseContainer.TestSetFiles));
			}
		}
	}

	/// <summary>
	/// A null project gives false; otherwise true if any of target path, dependent artifacts, CMake
	/// info or extra project variables is present.
	/// </summary>
	static bool IsGeneratedViaVisualGDB(IDELevelProjectInfoForDebugging project)
	{
		if (project == null)
			return false;
		if (project.TargetPath == null)
			if ((project.DependentArtifacts?.Count ?? 0) == 0)
				if (project.CMakeInfo == null)
					return (project.ExtraProjectVariables?.Entries?.Length ?? 0) != 0;
		return true;
	}

	/// <summary>
	/// Fires for every build scope and action, so Test Explorer re-reads TestContainers after any
	/// build.
	/// </summary>
	void BuildOrCleanCompletionHandler(EnvDTE.vsBuildScope scope, EnvDTE.vsBuildAction action)
	{
		TestContainersUpdated?.Invoke(this, EventArgs.Empty);
	}

	public Uri ExecutorUri => new Uri("executor://VisualGDB/TestRunner");

	void TestLocator(string testSetFile)
	{
		TestContainersUpdated?.Invoke(this, EventArgs.Empty);
	}
}

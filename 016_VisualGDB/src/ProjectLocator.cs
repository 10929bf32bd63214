/*
 * Finds DTE projects (the startup project, or a project by unique name, settings file or full
 * path) and works out which launch settings file a project uses for a given configuration and
 * platform. Searches walk the solution's top-level projects and recurse only into solution
 * folders, recognised by SolutionFolderKind. Two static caches are shared across calls, each
 * guarded by a lock. One holds the last project found by unique name; the other holds launch
 * settings per project path and is refreshed when the configuration key or the project file's
 * write time changes.
 */
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Collections.Generic;
using System.Linq;
using Project = EnvDTE.Project;

//A set of helper routines related to accessing project build configuration information
internal class ProjectLocator
{
	/// <summary>
	/// Kind GUID of a solution folder; only items of this kind are searched for nested projects.
	/// </summary>
	const string SolutionFolderKind = "{66A26720-8FB5-11D2-AA7E-00C04F688DDE}";

	/// <summary>
	/// Depth-first over the folder's items: a nested solution folder is searched before its own
	/// unique name is compared. Returns the first match, or null.
	/// </summary>
	static Project FindSubProject(Project project, string uniqueName)
	{
		foreach (EnvDTE.ProjectItem item in project.ProjectItems)
		{
			if (item.Object is Project)
			{
				Project sub = (Project)item.Object;

				if (sub.Kind.Equals(SolutionFolderKind, StringComparison.OrdinalIgnoreCase))
				{
					Project nested = FindSubProject(sub, uniqueName);
					if (nested != null)
						return nested;
				}

				if (sub.UniqueName == uniqueName)
					return sub;
			}
		}

		return null;
	}

	/// <summary>
	/// Tries in order: null when no solution is open, then the first project selected in Solution
	/// Explorer, then the only project when there is exactly one, then the first startup project
	/// resolved by unique name. DTE collections are one-based, hence Item(1).
	/// </summary>
	public static Project GetStartupProject(DTE dte)
	{
		if (dte.Solution == null || !dte.Solution.IsOpen)
			return null;

		object[] activeProjects = (object[])dte.ActiveSolutionProjects;
		if (activeProjects == null || activeProjects.Length < 1)
		{
			if (dte.Solution.Projects.Count == 1)
				return dte.Solution.Projects.Item(1);

			activeProjects = (object[])dte.Solution.SolutionBuild.StartupProjects;

			if (activeProjects == null || activeProjects.Length < 1)
				return null;

			return FindProjectByUniqueName(dte.Solution, activeProjects[0]);
		}

		// A first entry that is not a Project yields null.
		return activeProjects[0] as Project;
	}

	/// <summary>
	/// The holder's instance also serves as the lock object for its fields.
	/// </summary>
	class CacheHolder
	{
		public string Name;
		public Project Project;
    }

	static CacheHolder lastRequestedProject = new CacheHolder();
	static Project FindProjectByUniqueName(Solution solution, object uniqueNameBoxed)
	{
		// Startup project entries arrive boxed, so they are turned back into the unique-name
		// string.
		string uniqueName = uniqueNameBoxed.ToString();

		lock (lastRequestedProject)
		{
            if (lastRequestedProject.Name == uniqueName && lastRequestedProject.Project != null)
			{
				try
				{
					// Reading FullName checks that the cached project object still works. If it
					// throws, the cache is cleared and the full search below runs.
					var cachedUniqueName = lastRequestedProject.Project.FullName;
					return lastRequestedProject.Project;
				}
				catch
				{
					lastRequestedProject.Project = null;
					lastRequestedProject.Name = null;
				}
			}
		}


		// Top-level projects are compared by UniqueName, and solution folders are searched through
		// FindSubProject. Either kind of hit is cached before it is returned.
		foreach (Project p in listAllProjects(solution.DTE))
		{
			if (p.UniqueName == uniqueName)
			{
				lock (lastRequestedProject)
				{
					lastRequestedProject.Name = uniqueName;
					lastRequestedProject.Project = p;
					return p;
				}
			}

			if (p.Kind.Equals(SolutionFolderKind, StringComparison.OrdinalIgnoreCase))
			{
                Project sub = FindSubProject(p, uniqueName);
				if (sub != null)
				{
					// This branch writes the cache under the same lock used elsewhere.
					lock (lastRequestedProject)
					{
						lastRequestedProject.Name = uniqueName;
						lastRequestedProject.Project = sub;
					}
					return sub;
				}
			}
		}

		return null;
	}

	public static Project GetStartupProjectOrThrow(DTE dte)
	{
		// Unlike GetStartupProject, this ignores the Solution Explorer selection and throws
		// instead of returning null.
		object[] projects = (object[])dte.Solution.SolutionBuild.StartupProjects;

		if (projects == null)
			throw new Exception("The current solution has no startup projects");

		if (projects.Length < 1)
			throw new Exception("The current solution has no startup projects");

		Project output = FindProjectByUniqueName(dte.Solution, projects[0]);

		if (output == null)
			throw new Exception("Cannot find a project for " + projects[0]?.ToString());

		return output;
    }

	public static LaunchSettings GetLaunchSettings(Project project, bool generateExceptions, string configurationName = null)
	{
		// With generateExceptions false, every failure, including a cached error, ends in
		// default(LaunchSettings); with true, the error is rethrown.
		try
		{
			if (project == null)
			{
				if (generateExceptions)
					throw new Exception("Trying to get launch settings for an empty project");
				return default(LaunchSettings);
			}

			// A CMake project whose Object is a ProjectNode uses its own file as both settings and
			// project path and skips the cache.
			var cmakeProject = project as ProjectAutomation;
			if (cmakeProject != null && cmakeProject.Object is ProjectNode)
				return new LaunchSettings() { settingsFilePath = cmakeProject.FullName, projectPath = cmakeProject.FullName };

			string projectPath = project.FullName;

			string activeConfigurationName, activePlatformName;
			KeyValuePair<string, string> activePair;

			if (configurationName != null)
			{
				// An explicit name is expected in "Configuration|Platform" form, e.g.
				// "Debug|Win32" gives "Debug" and "Win32".
				activePair = KeyValueSplitter.SplitAtNearestSeparator(configurationName, '|', null, null);
				activeConfigurationName = activePair.Key;
				activePlatformName = activePair.Value;
			}
			else
			{
				SolutionContext activeContext = GetActiveContext(project.DTE, project);
				if (activeContext == null)
				{
					if (generateExceptions)
						throw new Exception("Cannot determine the current configuration for " + project.FullName);
                    return default(LaunchSettings);
				}

				activeConfigurationName = activeContext.ConfigurationName;
				activePlatformName = activeContext.PlatformName;
            }

            // Key such as "Debug|Win32". A cached entry is reused only when the key matches, the
            // project file still exists and its last write time equals the stored one.
            string cacheName = activeConfigurationName + "|" + activePlatformName;

			LaunchSettingsCacheEntry cached = default(LaunchSettingsCacheEntry);
			bool upToDate;
			lock (settingsFileCache)
			{
				upToDate = settingsFileCache.TryGetValue(projectPath, out cached) && cached.configurationKey == cacheName && System.IO.File.Exists(projectPath) && System.IO.File.GetLastWriteTime(projectPath) == cached.timestamp;
			}

			// A cached ObjectDisposedException is never reused; the settings are computed again.
			if (upToDate && cached.error is ObjectDisposedException)
				upToDate = false;

			if (!upToDate)
			{
				try
				{
					cached = new LaunchSettingsCacheEntry() { settings = getLaunchSettings(project, activeConfigurationName, activePlatformName) };
                }
				catch (Exception ex)
				{
					// Errors are cached as well, so a failing lookup is not retried until the key
					// or the file's write time changes.
					cached = new LaunchSettingsCacheEntry() { error = ex };
				}

				// The stamp is taken after computing, so the next call compares against the file's
				// time as of this computation.
				cached.timestamp = System.IO.File.GetLastWriteTime(projectPath);
				cached.configurationKey = cacheName;

				lock (settingsFileCache)
					settingsFileCache[projectPath] = cached;
			}

			if (cached.error != null)
			{
				if (generateExceptions)
					throw cached.error;

				return default(LaunchSettings);
			}

			return cached.settings;
		}
		catch
		{
			if (generateExceptions)
				throw;

			return default(LaunchSettings);
		}
	}

	/// <summary>
	/// A .vgdbcmake project is its own settings file. Otherwise the project output is used when it
	/// ends in .vgdbsettings; failing that, the name is guessed from the project path. For example,
	/// p\App.vcxproj with Debug gives p\App-Debug.vgdbsettings, and the platform is not part of the
	/// guessed name.
	/// </summary>
	static LaunchSettings getLaunchSettings(Project project, string configurationName, string platformName)
	{
		string settingsFile;

		if (project.FullName.EndsWith(".vgdbcmake", StringComparison.InvariantCultureIgnoreCase))
			settingsFile = project.FullName;
		else
		{

			settingsFile = GetProjectOutput(project, configurationName + "|" + platformName);
			if (settingsFile?.EndsWith(".vgdbsettings", StringComparison.InvariantCultureIgnoreCase) != true)
			{
				Diagnostics2.Log.Info("Project output is not a settings file (" + settingsFile + "). Guessing settings file path from project name.");
				string withoutExtension = KeyValueSplitter.SubstringBeforeLast(project.FullName, '.', null);
				if (withoutExtension == null)
					throw new Exception("Project full path (" + project.FullName + ") contains no extension");

				settingsFile = withoutExtension + "-" + configurationName + ".vgdbsettings";
			}
		}

		return new LaunchSettings() { projectPath = project.FullName, settingsFilePath = settingsFile, configuration = configurationName, platform = platformName };
	}

	public static SolutionContext GetActiveContext(DTE dte, Project project)
	{
		return FindActiveSolutionContext(dte.Solution.SolutionBuild.ActiveConfiguration, project);
	}

    /// <summary>
    /// Tries a direct lookup by unique name first, then scans every context with a one-based index.
    /// Contexts with an empty ConfigurationName are skipped, and ProjectName is matched ignoring
    /// case. Any outer failure ends in null.
    /// </summary>
    public static SolutionContext FindActiveSolutionContext(SolutionConfiguration sc, Project project)
	{
		ILogger logger = null;

		try
		{
			logger?.Log("Searching for active configuration for " + project.UniqueName + "...");

			if (sc is null)
				return null;

			SolutionContexts scs = sc.SolutionContexts;

            try
			{
				logger?.Log("Trying fast lookup...");
				// A failing direct lookup is caught, and the method falls through to the full
				// scan.
				SolutionContext fastCheck = scs.Item(project.UniqueName);
				if (fastCheck != null)
				{
					logger?.Log("Found! Configuration name = " + fastCheck.ConfigurationName);
					return fastCheck;
				}
			}
			catch (Exception ex)
			{
				logger?.LogException(ex, "Fast lookup failed");
			}

            int count = scs.Count;
			for (int i = 1; i <= count; i++)
			{
				try
				{
					SolutionContext context = scs.Item(i);
					logger?.Log("Trying " + context.ProjectName + "...");
					if (context.ConfigurationName != "")
					{
						if (String.Compare(context.ProjectName, project.UniqueName, StringComparison.CurrentCultureIgnoreCase) == 0)
						{
							logger?.Log("Match! Configuration name = " + context.ConfigurationName);
							return context;
						}
					}
                }
				catch (Exception ex)
				{
					// A context that cannot be read is skipped, and the scan continues with the
					// next index.
					logger?.LogException(ex, string.Format("Failed to query solution context #{0}", i));
				}
			}
		}
		catch (Exception ex)
		{
			logger?.LogException(ex, "Failed to locate active configuration context");
		}

		logger?.Log("No matching configuration context found");
		return null;
	}

	/// <summary>
	/// An exception from the predicate counts as no match. Only solution folders are descended,
	/// depth-first, and the first match found is returned.
	/// </summary>
	public static Project FindProjectRecursive(DTE context, Project project, Func<Project, bool> predicate)
	{
		try
		{
			if (predicate(project))
				return project;
		}
		catch
		{
		}

		if (project.Kind.Equals(SolutionFolderKind, StringComparison.OrdinalIgnoreCase))
		{
			foreach (EnvDTE.ProjectItem item in project.ProjectItems)
			{
				if (item.Object is Project)
				{
					Project sub = (Project)item.Object;
					Project output = FindProjectRecursive(context, sub, predicate);

					if (output != null)
						return output;
				}
			}
		}

		return null;
	}

	/// <summary>
	/// Yields only top-level projects and silently skips any index whose Item call throws.
	/// </summary>
	static IEnumerable<Project> listAllProjects(DTE dte)
	{
		int numProjects = dte.Solution.Projects.Count;

		for (int i = 0; i < numProjects; i++)
		{
			Project project = null;
			try
			{
				project = dte.Solution.Projects.Item(i + 1);
			}
			catch
			{
			}

			if (project != null)
				yield return project;
		}
	}

	public static ProjectConfiguration FindProjectBySettingsFile(DTE context, string file)
	{
		ProjectConfiguration match = default(ProjectConfiguration);

		// Every top-level tree is searched, and match is overwritten on each hit, so a match in a
		// later tree replaces an earlier one. The result is default when nothing matches.
		foreach (Project p in listAllProjects(context))
		{
			FindProjectRecursive(context, p, (pr) =>
			{
				try
				{
					if (pr.ConfigurationManager != null)
					{
                        for (int i = 0; i < pr.ConfigurationManager.Count; i++)
						{
							try
							{
								// Configurations are fetched by one-based index with an empty
								// platform name.
								Configuration cfg = pr.ConfigurationManager.Item(i + 1, "");
   
                                LaunchSettings settings = getLaunchSettings(pr, cfg.ConfigurationName, cfg.PlatformName);
								if (!string.IsNullOrEmpty(settings.settingsFilePath))
								{
									// Both paths are made absolute before the comparison, which
									// ignores case.
									if (StringComparer.InvariantCultureIgnoreCase.Compare(System.IO.Path.GetFullPath(settings.settingsFilePath), System.IO.Path.GetFullPath(file)) == 0)
									{
										match = new ProjectConfiguration() { Project = pr, Configuration = cfg };
										return true;
									}
								}
							}
							catch (Exception ex)
							{
								Diagnostics2.Log.Error(ex, "Failed to query settings file for a configuration");
							}
						}
					}
				}
				catch (Exception ex)
				{
					Diagnostics2.Log.Error(ex, "Failed to query settings file for a project");
				}

				return false;
			});
		}

		return match;
	}

	public static Project FindProjectByName(DTE context, string name)
	{
		foreach (Project p in listAllProjects(context))
		{
			// The computed settings path is compared with name ignoring case but without
			// normalising the paths. Because GetLaunchSettings is called with generateExceptions
			// false, a project whose settings fail to resolve gives an empty path and does not
			// match.
			var output = FindProjectRecursive(context, p, 
				(pr) => string.Compare(GetLaunchSettings(pr, false).settingsFilePath, name, true) == 0
			);

			if (output != null)
				return output;
		}

		return null;
	}

	public static Project FindProjectByFullPath(DTE context, string path)
	{
		if (path == null)
			return null;

		foreach (Project p in listAllProjects(context))
		{
			// FullName must equal path apart from case; no path normalisation is done.
			var output = FindProjectRecursive(context, p, 
				(pr) => StringComparer.InvariantCultureIgnoreCase.Compare(pr.FullName, path) == 0
			);

			if (output != null)
				return output;
		}

		return null;
    }

	/// <summary>
	/// For make-type configurations, this returns the expanded main executable. For others, it
	/// expands $(VisualGDBSettingsFile) and resolves a relative result against the project's
	/// directory. An empty expansion gives null, and any exception, including First finding no
	/// configuration with that name, is logged and gives null.
	/// </summary>
	static string GetProjectOutput(Project dteProject, string configuration)
	{
		try
		{
			var project = VcProjectFactory.WrapProject(dteProject.DTE.Solution, dteProject);
			var config = project?.Configurations.First(c => c.NameIncludingPlatform == configuration);

			if (config is VisualGDB.Interfaces.Plugins.IMakeConfiguration)
				return config.ExpandMacros((config as VisualGDB.Interfaces.Plugins.IMakeConfiguration).MainExecutable);

			string settingsPath = config?.ExpandMacros("$(VisualGDBSettingsFile)");

			if (!string.IsNullOrEmpty(settingsPath))
			{
				if (!System.IO.Path.IsPathRooted(settingsPath))
					settingsPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(dteProject.FullName), settingsPath);

				return settingsPath;
			}

			return null;
		}
		catch (Exception ex)
		{
			Diagnostics2.Log.Error(ex, "Failed to determine project output");
			return null;
		}
	}

	public struct ProjectConfiguration
	{
		public Project Project;
        public Configuration Configuration;
	}

	/// <summary>
	/// Holds either settings or error, together with the stamp and configuration key that decide
	/// whether it is still valid.
	/// </summary>
	struct LaunchSettingsCacheEntry
	{
		public DateTime timestamp;
		public LaunchSettings settings;
		public Exception error;
		public string configurationKey;
	}

	/// <summary>
	/// Keyed by project full path, one entry per project, so switching configuration replaces the
	/// entry instead of adding one.
	/// </summary>
	static Dictionary<string, LaunchSettingsCacheEntry> settingsFileCache = new Dictionary<string, LaunchSettingsCacheEntry>();
}

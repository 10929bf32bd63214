/*
 * Adapts the solution open in the IDE to ISolutionSource through the DTE object model.
 * ProjectEnumerator flattens the solution's top-level entries into real projects by walking folder
 * containers, and SolutionAdapter builds on it to list project handles and find projects by path.
 * SolutionAdapter keeps no state of its own: each member reads the owner's command set afresh, so
 * it always sees the solution as it is now. Most DTE failures on a single project or context are
 * swallowed, so that entry is skipped instead of ending the whole listing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

internal partial class DebuggerBridge
{
	public class ProjectEnumerator
	{
		private EnvDTE.DTE _dte;

		public ProjectEnumerator(EnvDTE.DTE dte)
		{
			_dte = dte;
		}

		private IEnumerable<EnvDTE.Project> ExpandProject(EnvDTE.Project project)
		{
			// This project kind is skipped and produces nothing.
			if (project.Kind.Equals("{66A2671D-8FB5-11D2-AA7E-00C04F688DDE}"))
				yield break;

			// Folder-like containers are walked recursively so nested projects are returned while
			// the container itself is not.
			if (project.Kind.Equals("{66A26720-8FB5-11D2-AA7E-00C04F688DDE}", StringComparison.OrdinalIgnoreCase))
			{
				foreach (EnvDTE.ProjectItem item in project.ProjectItems)
				{
					if (!(item.Object is EnvDTE.Project))
						continue;

					EnvDTE.Project subProject = null;
					try
					{
						subProject = (EnvDTE.Project)item.Object;
					}
					catch
					{
					}

					if (subProject == null)
						continue;

					// Recursion flattens folders nested to any depth, so a project three folders
					// down is returned like a top-level one.
					foreach (var p in ExpandProject(subProject))
						yield return p;
				}
			}
			else
				yield return project;
		}

		public IEnumerable<EnvDTE.Project> AllProjects
		{
			get
			{
				// The count is read once, before the loop, so entries added during enumeration are
				// not visited.
				int count = _dte.Solution.Projects.Count;
				// Projects.Item is one-based, and an entry that fails to resolve is skipped.
				for (int i = 0; i < count; i++)
				{
					EnvDTE.Project project = null;
					try
					{
						project = _dte.Solution.Projects.Item(i + 1);
					}
					catch
					{
					}

					if (project == null)
						continue;

					foreach (var p in ExpandProject(project))
						yield return p;
				}
			}
		}
	}

	private class SolutionAdapter : ISolutionSource
	{
		private DebuggerBridge _owner;

		private IdeCommandSet CommandSet
		{
			get { return _owner.commandSet; }
		}

		public SolutionAdapter(DebuggerBridge owner)
		{
			_owner = owner;
		}

		/// <summary>
		/// This is an iterator, so the configuration check and the project walk run only when the
		/// caller starts enumerating, and they use the solution state at that moment.
		/// </summary>
		public IEnumerable<IProjectHandle> EnumerateProjects(bool onlyBuildable = false)
		{
			// When onlyBuildable is set, projects excluded from the active configuration are
			// collected here; if reading the contexts fails, nothing is filtered.
			HashSet<string> skipped = null;
			try
			{
				if (onlyBuildable)
				{
					skipped = new HashSet<string>();
					foreach (EnvDTE.SolutionContext ctx in CommandSet.Dte2.Solution.SolutionBuild.ActiveConfiguration.SolutionContexts)
					{
						try
						{
							if (!ctx.ShouldBuild)
								skipped.Add(ctx.ProjectName);
						}
						catch
						{
						}
					}
				}
			}
			catch
			{
			}

			foreach (EnvDTE.Project project in new ProjectEnumerator(CommandSet.Dte2).AllProjects)
			{
				IProjectHandle handle = null;
				try
				{
					// A context's ProjectName is matched against the project's UniqueName; a
					// project whose handle cannot be created is skipped by the null check below.
					if (skipped?.Contains(project.UniqueName) ?? false)
						continue;
					handle = new IdeCommandSet.IntegrationTestContext(CommandSet, project);
				}
				catch
				{
				}

				if (handle == null)
					continue;

				yield return handle;
			}
		}

		public string SolutionDirectory => Path.GetDirectoryName(CommandSet.Dte2.Solution.FullName);

		public string SolutionFullName => CommandSet.Dte2.Solution.FullName;

		/// <summary>
		/// Only SolutionConfiguration2 entries are listed, one key per name and platform pair, so
		/// Debug|Win32 and Debug|x64 become two keys.
		/// </summary>
		public SolutionConfigurationKey[] Configurations => CommandSet.Dte2.Solution.SolutionBuild.SolutionConfigurations.OfType<EnvDTE80.SolutionConfiguration2>().Select(i => new SolutionConfigurationKey(i.Name, i.PlatformName)).ToArray();

		public ISolutionConfiguration FindConfiguration(SolutionConfigurationKey arg)
		{
			try
			{
				// A key with neither name nor platform means the active configuration; a null
				// platform matches any platform.
				if (arg.PlatformName == null && arg.ConfigurationName == null)
					return new SolutionConfigWrapper(CommandSet.Dte2.Solution.SolutionBuild.ActiveConfiguration);
				// With Release|Win32 and Release|x64 present, the key ("Release", null) returns
				// whichever comes first in the collection.
				var conf = CommandSet.Dte2.Solution.SolutionBuild.SolutionConfigurations.OfType<EnvDTE80.SolutionConfiguration2>().FirstOrDefault(x => x.Name == arg.ConfigurationName && (arg.PlatformName == null || x.PlatformName == arg.PlatformName));
				if (conf == null)
					return null;
				return new SolutionConfigWrapper(conf);
			}
			catch
			{
				return null;
			}
		}

		public void ApplyConfiguration(SolutionConfigurationKey config, IProjectHandle prj, bool force, out bool changed)
		{
			SolutionConfigurator.SetSolutionConfiguration(CommandSet.Dte2.Solution, prj, config.ConfigurationName, config.PlatformName, force, out changed);
		}

		public void ApplyPlatformSelection(string label, IEnumerable<string> addedProjects, bool focus)
		{
			new SolutionUpdater(CommandSet, false).AddPlatform(label, addedProjects);
			// With focus set, an active "Debug" and the label "ARM" activate Debug|ARM; if there
			// is no such pair, the active configuration stays as it was.
			if (!focus)
				return;
			var dte = CommandSet.Dte2;
			var str = dte.Solution.SolutionBuild.ActiveConfiguration.Name;
			foreach (EnvDTE80.SolutionConfiguration2 c in dte.Solution.SolutionBuild.SolutionConfigurations)
			{
				if (c.Name == str && c.PlatformName == label)
				{
					c.Activate();
					return;
				}
			}
		}

		public ProjectReference GetOrAddProject(string path)
		{
			// Paths are compared by lowercasing their full forms; the project is added to the
			// solution only when none matches.
			string normalizedPath = Path.GetFullPath(path).ToLower();

			EnvDTE.Project project = null;
			try
			{
				// If the enumeration fails, the project stays null and the file is added as a new
				// project.
				project = new ProjectEnumerator(CommandSet.Dte2).AllProjects.FirstOrDefault(p => PathMatches(p, normalizedPath));
			}
			catch
			{
			}

			if (project == null)
				project = CommandSet.Dte2.Solution.AddFromFile(path, false);

			// Null is returned when the project's object is not a VirtualProjectNode, including a
			// project that was just added.
			return (project.Object as VirtualProjectNode)?.HostProject;
		}

		private static bool PathMatches(EnvDTE.Project p, string normalizedPath)
		{
			try
			{
				// A project whose FullName cannot be turned into a full path never matches.
				return Path.GetFullPath(p.FullName).ToLower() == normalizedPath;
			}
			catch
			{
				return false;
			}
		}

		public void BuildSolution(Action onDone)
		{
			CommandSet.Dte2.Windows.Item(EnvDTE.Constants.vsWindowKindOutput)?.Activate();
			var callbacks = new BuildCallbacks(CommandSet.Dte2, onDone);
			// The end callback is invoked here only when Build throws, so the begin/end calls stay
			// paired on failure.
			callbacks.OnBuildBegin();
			try
			{
				// Build(false) starts the build without waiting for it to finish, so on success
				// this method returns while the build is still running.
				CommandSet.Dte2.Solution.SolutionBuild.Build(false);
			}
			catch
			{
				callbacks.OnBuildEnd();
				throw;
			}
		}

		public bool ValidateSolution(string[] projectUniqueNames, string[] matchingKeys, string[] orderInfo, string[] centralProjectDirs)
		{
			return SolutionConfigurator.ReloadSolution(CommandSet.Dte2, projectUniqueNames, matchingKeys, orderInfo, centralProjectDirs, false, null);
		}
	}
}

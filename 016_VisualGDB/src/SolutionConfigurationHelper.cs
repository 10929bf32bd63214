/*
 * Changes Visual Studio solution configurations in two ways: live through the EnvDTE automation
 * model, or by closing the solution, rewriting the .sln file through SolutionFile or plain text,
 * and reopening it. ApplySolutionConfiguration selects or creates the named solution configuration
 * and points the launchable project's contexts at the same project configuration. When the
 * automation model will not accept that name, it edits the file through
 * LoadProjectConfigurationData. ModifySolutionAndReopen and RemoveUnwantedPlatforms follow the
 * same close, rewrite and reopen order. Each closing path reopens the solution from a finally or
 * catch block, so an exception does not leave the solution closed. s_ConstructionCount is raised
 * around the reopen calls in ModifySolutionAndReopen and read through OpenOperationCount.
 */
using EnvDTE;
using EnvDTE80;
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using VisualGDB.VSPackage;

class SolutionConfigurationHelper
{
    public static void ApplySolutionConfiguration(Solution solution, IProjectInfo launchableProject, string configuration, string platform,
        bool mayBeDeveloped, out bool wasModified)
    {
        // Creation is requested here, so a null result means the configuration could not be added
        // at all.
        var conf = GetSolutionConfiguration(solution, configuration, platform, true);
        if (conf == null)
            throw new System.Exception("Cannot create a new configuration (" + configuration + ")");

        // The configuration is activated before its contexts are edited, so the project edits
        // below apply to the configuration that will be used.
        conf.Activate();

        // SetSolutionContextsForConfiguration sets this flag when the automation model keeps a
        // different project configuration name than the one requested.
        bool activateSolutionConfigurationManually = false;

        SetSolutionContextsForConfiguration(launchableProject, configuration, conf, ref activateSolutionConfigurationManually);

        // The same configuration name under other platforms, for example Debug|Win32 and
        // Debug|x64, gets the same context change, so the project builds the requested
        // configuration whichever platform is selected.
        var alternateConfigurations = GetSolutionConfigurations(solution, configuration);
        if (alternateConfigurations.Count > 1)
        {
            foreach (var altConfig in alternateConfigurations)
            {
                if (altConfig == conf)
                    continue;
                SetSolutionContextsForConfiguration(launchableProject, configuration, altConfig, ref activateSolutionConfigurationManually);
            }
        }

        // The rewrite path runs only when a live edit was not accepted.
        if (activateSolutionConfigurationManually)
        {
            launchableProject.UpdatePathCaches();

            List<string> outdatedProjects;
            // This call closes and reopens the solution, so conf and the other configuration
            // objects above refer to the closed solution. The configuration is therefore looked up
            // again below, without creating it.
            LoadProjectConfigurationData(solution, configuration, launchableProject.UniqueName, out outdatedProjects);
            if (outdatedProjects != null && outdatedProjects.Count > 0)
            {
                StringBuilder message = new StringBuilder();
                message.Append("Warning: VisualGDB was unable to update solution configurations for the following projects:\r\n");
                foreach (string project in outdatedProjects)
                    message.AppendFormat("\t{0}\r\n", System.IO.Path.GetFileNameWithoutExtension(project));
                message.Append("Please go to Configuration Manager and recheck configurations selected for those projects.");
                ErrorReporter.ShowError(message.ToString());
            }

            var updatedConf = GetSolutionConfiguration(solution, configuration, platform, false);
            if (updatedConf != null)
                updatedConf.Activate();
        }

        // Reports whether the solution file was rewritten and reopened.
        wasModified = activateSolutionConfigurationManually;
    }

    public static int OpenOperationCount
    {
        get { return s_ConstructionCount; }
    }

    /// <summary>
    /// Returns false and changes nothing if any solution configuration already uses this platform
    /// name. Otherwise it adds the platform through ModifySolutionAndReopen.
    /// </summary>
    public static bool TryAddSolutionConfiguration(DTE dte, string platform, IEnumerable<string> configurations, bool replaceExisting = false, Action solutionSaverOverride = null)
    {
        var existingConfig = (dte.Solution.SolutionBuild as SolutionBuild2).SolutionConfigurations.OfType<SolutionConfiguration2>().FirstOrDefault(c => c.PlatformName == platform);
        if (existingConfig != null)
            return false;
        return ModifySolutionAndReopen(dte, new[] { platform }, configurations, null, null, replaceExisting, solutionSaverOverride);
    }

    /// <summary>
    /// Saves everything, closes the solution, edits the file directly and reopens it. Always
    /// returns true. A failed edit reopens the solution before the exception is passed on.
    /// </summary>
    public static bool ModifySolutionAndReopen(DTE dte, IEnumerable<string> platforms, IEnumerable<string> configurationsToAdd,
        IEnumerable<string> platformsToRemove, IEnumerable<string> configurationsToRemove,
        bool replaceExisting = false, Action solutionSaverOverride = null)
    {
        // The solution is closed below without saving and then read from disk, so all pending
        // solution and project changes must be written first.
        if (solutionSaverOverride != null)
            solutionSaverOverride();
        else
            dte.Solution.SaveAs(dte.Solution.FullName);

        foreach (Project p in new DebugIntegration.ProjectEnumerator(dte).Projects)
            p.Save("");

        var slnPath = dte.Solution.FullName;
        dte.Solution.Close(false);
        try
        {
        var sln = new SolutionFile(slnPath);
        // Collects the distinct PlatformName values of every inner entry. CreateProjectEntry
        // stores the configuration name in that property, so these are the configuration names to
        // repeat for each new platform. The list is taken before replaceExisting clears the file,
        // so replacement still reuses the old names.
        string[] configurationNames = sln.configurations.Values.SelectMany(p => p.Values).Select(e => e.PlatformName).Distinct().ToArray();

        if (replaceExisting)
        {
            sln.configurations.Clear();
            sln.globalSectionLines.Clear();
        }

        // For configuration names {Debug, Release} and platform ARM, this adds entries for Debug
        // and Release and global lines Debug|ARM and Release|ARM. An existing group under the same
        // key is replaced.
        foreach (var platform in platforms)
        {
            var platformEntry = new SolutionFile.ConfigGroup() { ConfigName = platform };
            foreach (var configuration in configurationNames)
            {
                platformEntry[configuration] = CreateProjectEntry(sln, platformEntry, configuration);
                sln.globalSectionLines.Add(new SolutionFile.GlobalSectionLine(configuration + "|" + platform));
            }
            sln.configurations[platform] = platformEntry;
        }

        if (configurationsToAdd != null)
        {
            // Existing global lines are collected first, so a configuration that is already listed
            // is not added as a second line.
            var existingLines = sln.globalSectionLines.Select(l => l.Key).ToHashSet(null);
            foreach (var platformEntry in sln.configurations)
            {
                foreach (var configuration in configurationsToAdd)
                {
                    if (!platformEntry.Value.ContainsKey(configuration))
                        platformEntry.Value[configuration] = CreateProjectEntry(sln, platformEntry.Value, configuration);

                    string line = configuration + "|" + platformEntry.Key;
                    if (!existingLines.Contains(line))
                        sln.globalSectionLines.Add(new SolutionFile.GlobalSectionLine(line));
                }
            }
        }

        // Removing a platform drops its whole group. Removing a configuration drops that entry
        // from every group that remains.
        if (platformsToRemove != null)
        {
            foreach (var platform in platformsToRemove)
                sln.configurations.Remove(platform);
        }

        if (configurationsToRemove != null)
        {
            foreach (var platformEntry in sln.configurations.Values)
                foreach (var configuration in configurationsToRemove)
                    platformEntry.Remove(configuration);
        }

        if (platformsToRemove != null || configurationsToRemove != null)
        {
            var removedPlatforms = platformsToRemove.EnsureNotNull().ToHashSet(null);
            var removedConfigurations = configurationsToRemove.EnsureNotNull().ToHashSet(null);
            // The loop runs backwards so that RemoveAt does not shift lines that have not been
            // checked yet.
            for (int i = sln.globalSectionLines.Count - 1; i >= 0; i--)
            {
                // Debug|ARM splits into Debug and ARM and is removed if either part is being
                // removed. A line without both parts is kept.
                var pair = KeyValueSplitter.SplitAtNearestSeparator(sln.globalSectionLines[i].Key, '|', null, null);
                if (pair.Key != null && pair.Value != null)
                {
                    if (removedConfigurations.Contains(pair.Key) || removedPlatforms.Contains(pair.Value))
                        sln.globalSectionLines.RemoveAt(i);
                }
            }
        }

        sln.Save();
        }
        catch
        {
            // A failed rewrite reopens the solution as it is on disk before passing the error on.
            Interlocked.Increment(ref s_ConstructionCount);
            try
            {
                dte.Solution.Open(slnPath);
            }
            finally
            {
                Interlocked.Decrement(ref s_ConstructionCount);
            }
            throw;
        }
        try
        {
            Interlocked.Increment(ref s_ConstructionCount);
            dte.Solution.Open(slnPath);
        }
        finally
        {
            Interlocked.Decrement(ref s_ConstructionCount);
        }
        return true;
    }

    /// <summary>
    /// The entry carries the configuration name and gets ActiveCfg and Build.0 entries only for
    /// projects whose type GUID matches one of the two checked types. Other projects get no entry
    /// for this configuration.
    /// </summary>
    static SolutionFile.ConfigPlatform CreateProjectEntry(SolutionFile sln, SolutionFile.ConfigGroup platformEntry, string configuration)
    {
        var entry = new SolutionFile.ConfigPlatform() { PlatformName = configuration, ConfigGroup = platformEntry };
        foreach (SolutionFile.SolutionProject project in sln.projects)
        {
            if (project.TypeGuid == SolutionEventListener.ProjectTypeFilter || project.TypeGuid == typeof(AdvancedProjectFactory).GUID)
            {
                entry[project.ProjectGuid] = new SolutionFile.ProjectBuildEntry()
                {
                    ConfigPlatform = entry,
                    SolutionProject = project,
                    entries = new Dictionary<string, SolutionFile.ProjectConfigEntry>
                    {
                        { "ActiveCfg", new SolutionFile.ProjectConfigEntry(project, entry, "ActiveCfg") },
                        { "Build.0", new SolutionFile.ProjectConfigEntry(project, entry, "Build.0") }
                    }
                };
            }
        }
        return entry;
    }

    /// <summary>
    /// Any failure is swallowed, and a problem while reading configurations leaves the solution
    /// untouched.
    /// </summary>
    public static void RemoveUnwantedPlatforms(DTE dte, Predicate<string> shouldRemove)
    {
        try
        {
            var remainingConfigurations = new List<SolutionConfiguration2>();
            var platformsToRemove = new Dictionary<string, bool>();
            // The configurations are copied before the loop, because the solution is closed and
            // rewritten after it.
            foreach (SolutionConfiguration2 conf in ArrayComparer.ToArrayCopy(ArrayComparer.CastSequence<SolutionConfiguration2>(dte.Solution.SolutionBuild.SolutionConfigurations)))
            {
                if (!shouldRemove(conf.PlatformName))
                    remainingConfigurations.Add(conf);
                else
                    platformsToRemove[conf.PlatformName] = true;
            }

            // The file is rewritten only when at least two configurations would remain and at
            // least one platform matched shouldRemove.
            if (remainingConfigurations.Count >= 2 && platformsToRemove.Count > 0)
            {
                string slnPath = dte.Solution.FullName;
                // Close(true) saves first, so the file read below holds the current state.
                dte.Solution.Close(true);
                try
                {
                    var lines = new List<string>();
                    // Only the first SolutionConfigurationPlatforms preSolution section is
                    // filtered. Project configuration sections and later sections are copied
                    // unchanged.
                    var rgSectionStart = new Regex("^[ \\t]*GlobalSection\\(SolutionConfigurationPlatforms\\)[ \\t]+=[ \\t]+preSolution[ \\t]*$");
                    var rgSectionEnd = new Regex("^[ \\t]*EndGlobalSection[ \\t]*$");
                    var rgEntry = new Regex("^[ \\t]*([^|]+)\\|([^|]+)[ \\t]+=[ \\t]+([^|]+)\\|([^|]+)[ \\t]*$");
                    bool insideSection = false;
                    bool sectionFound = false;

                    foreach (string line in System.IO.File.ReadAllLines(slnPath))
                    {
                        if (!sectionFound && rgSectionStart.IsMatch(line))
                            insideSection = sectionFound = true;
                        else if (insideSection)
                        {
                            if (rgSectionEnd.IsMatch(line))
                                insideSection = false;
                            else
                            {
                                var m = rgEntry.Match(line);
                                // A line is dropped only when both sides are the same pair and its
                                // platform is being removed. For example, Debug|ARM = Debug|ARM is
                                // dropped when ARM is removed, but Debug|ARM = Release|ARM is
                                // kept.
                                if (m.Success && m.Groups[1].Value == m.Groups[3].Value && m.Groups[2].Value == m.Groups[4].Value && platformsToRemove.ContainsKey(m.Groups[2].Value))
                                    continue;
                            }
                        }
                        lines.Add(line);
                    }

                    System.IO.File.WriteAllLines(slnPath, lines.ToArray());
                }
                finally
                {
                    // The solution is reopened even when reading or writing the file throws.
                    dte.Solution.Open(slnPath);
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// SolutionContexts is indexed from 1. Contexts are matched to the project by a
    /// case-insensitive name comparison, and an error on one context skips only that context.
    /// </summary>
    static void SetSolutionContextsForConfiguration(IProjectInfo project, string configuration, SolutionConfiguration2 conf, ref bool activateSolutionConfigurationManually)
    {
        var contexts = conf.SolutionContexts;
        for (int i = 1, count = contexts.Count; i <= count; i++)
        {
            try
            {
                var context = contexts.Item(i);
                if (StringComparer.CurrentCultureIgnoreCase.Compare(context.ProjectName, project.UniqueName) == 0)
                {
                    context.ShouldBuild = true;
                    context.ConfigurationName = configuration;
                    // The value is read back because the automation model can keep a different
                    // name. In that case the flag requests the file rewrite, and the value it kept
                    // is assigned again.
                    if (context.ConfigurationName != configuration)
                    {
                        activateSolutionConfigurationManually = true;
                        context.ConfigurationName = context.ConfigurationName;
                    }

                }
            }
            catch
            {
            }
        }
    }


    /// <summary>
    /// Returns the configuration with this name whose platform is the requested one, or the active
    /// platform when platform is null. If none matches, it returns the last configuration with the
    /// name: with Debug|Win32 and Debug|x64 and platform ARM, that is Debug|x64. If the name is
    /// missing, it can create the configuration by copying the active configuration's settings
    /// without propagating them to projects.
    /// </summary>
    static SolutionConfiguration2 GetSolutionConfiguration(Solution solution, string configuration, string platform, bool createIfMissing)
    {
        string defaultPlatform = null;
        string defaultConfiguration = null;

        if (solution.SolutionBuild.ActiveConfiguration != null)
        {
            defaultConfiguration = solution.SolutionBuild.ActiveConfiguration.Name;
            defaultPlatform = ((SolutionConfiguration2)solution.SolutionBuild.ActiveConfiguration).PlatformName;
        }

        SolutionConfiguration2 firstMatch = null;

        foreach (SolutionConfiguration2 conf in solution.SolutionBuild.SolutionConfigurations)
        {
            if (conf.Name != configuration)
                continue;
            firstMatch = conf;
            if (conf.PlatformName == (platform ?? defaultPlatform))
                return conf;
        }

        if (firstMatch != null)
            return firstMatch;

        if (!createIfMissing)
            return null;

        return (SolutionConfiguration2)(solution.SolutionBuild.SolutionConfigurations.Add(configuration, defaultConfiguration, false));
    }

    /// <summary>
    /// Returns every platform variant with this configuration name, in enumeration order. The list
    /// is empty if there is none.
    /// </summary>
    static List<SolutionConfiguration2> GetSolutionConfigurations(Solution solution, string configuration)
    {
        List<SolutionConfiguration2> rs = new List<SolutionConfiguration2>();

        foreach (SolutionConfiguration2 conf in solution.SolutionBuild.SolutionConfigurations)
        {
            if (conf.Name != configuration)
                continue;
            rs.Add(conf);
        }

        return rs;
    }

    /// <summary>
    /// Saves and closes the solution, then makes sure the project identified by path has build
    /// entries for the configuration in every group that has it. If the project is not in the file,
    /// the file is not saved and only the project is reported. If any group lacks the
    /// configuration, the project is reported, but the other groups are still saved.
    /// </summary>
    static void LoadProjectConfigurationData(Solution solution, string solutionConfiguration, string path, out List<string> outdatedProjects)
    {
        string solutionPath = solution.FullName;
        if (!System.IO.File.Exists(solutionPath))
            throw new System.Exception("Solution file does not exist: " + solutionPath);

        solution.Close(true);

        outdatedProjects = null;
        try
        {
            var sln = new SolutionFile(solutionPath);
            var proj = sln.FindProjectByPath(path);
            if (proj == null)
            {
                outdatedProjects = new List<string>();
                outdatedProjects.Add(System.IO.Path.GetFileName(path));
                return;
            }
            int missingConfigurationCount = 0;
            foreach (var platformEntry in sln.configurations.Values)
            {
                SolutionFile.ConfigPlatform projectConfig;
                if (!platformEntry.TryGetValue(solutionConfiguration, out projectConfig))
                {
                    missingConfigurationCount++;
                    continue;
                }
                SolutionFile.ProjectBuildEntry setupForProject;
                if (!projectConfig.TryGetValue(proj.ProjectGuid, out setupForProject))
                    projectConfig[proj.ProjectGuid] = setupForProject = new SolutionFile.ProjectBuildEntry() { ConfigPlatform = projectConfig, SolutionProject = proj };
                setupForProject.AddBuildEntries(solutionConfiguration);
            }
            if (missingConfigurationCount > 0)
            {
                outdatedProjects = new List<string>();
                outdatedProjects.Add(System.IO.Path.GetFileName(path));
            }
            sln.Save();
        }
        finally
        {
            solution.Open(solutionPath);
        }
    }

    /// <summary>
    /// Creates the configuration if it is missing and prefers the active platform. Contexts whose
    /// project name is not in the dictionary keep their ShouldBuild value, and dictionary lookups
    /// use the caller's comparer.
    /// </summary>
    public static void SetShouldBuild(Solution solution, Dictionary<string, bool> projectToStartupProject, string globalConfiguration)
    {
        var conf = GetSolutionConfiguration(solution, globalConfiguration, null, true);
        var contexts = conf.SolutionContexts;
        for (int i = 1, count = contexts.Count; i <= count; i++)
        {
            try
            {
                var context = contexts.Item(i);
                bool doBuild;
                if (projectToStartupProject.TryGetValue(context.ProjectName, out doBuild))
                {
                    context.ShouldBuild = doBuild;
                }
            }
            catch
            {
            }
        }

    }
    /// <summary>
    /// Raised with Interlocked around the solution Open calls in ModifySolutionAndReopen.
    /// </summary>
    private static int s_ConstructionCount;
}

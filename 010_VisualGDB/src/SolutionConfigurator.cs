/*
 * Changes Visual Studio solution configurations, both through the EnvDTE automation objects and by
 * editing the .sln file while the solution is closed. ApplyConfiguration activates a named
 * configuration and points the current project at it on every platform. When the automation
 * objects reject that change, it closes the solution, edits the file through SolutionFile and
 * reopens it. ReloadSolutionWithChanges adds or removes platforms and configuration names the same
 * way: it saves, closes, edits, saves and reopens. While it reopens, it raises a shared counter
 * that OpeningCount exposes. RemovePlatformsFromSolutionFile filters lines of the raw text with
 * regular expressions.
 */
using EnvDTE;
using EnvDTE80;
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using VisualGDB.VSPackage;

internal class SolutionConfigurator
{
    /// <summary>
    /// Counts reopen calls in progress inside ReloadSolutionWithChanges, changed only through
    /// Interlocked, so OpeningCount is nonzero while the solution is being reopened.
    /// </summary>
    private static int _GDBCompletionDeferred;
    /// <summary>
    /// Sets the result through changedProjectSelection: true only when a solution context would not
    /// accept the configuration name and the .sln file had to be rewritten.
    /// </summary>
    public static void ApplyConfiguration(Solution sol, IProjectItem currentProject, 
      string solutionConfigurationName, string platformName, bool useFullSetOfRelevantProjects, out bool changedProjectSelection)
    {
        // Passing true as createIfMissing means a missing configuration is added by copying the
        // active one, so a null result here means even creation failed.
        var targetCfg = FindOrCreateSolutionConfiguration(sol, solutionConfigurationName, platformName, true);
        if (targetCfg == null)
            throw new Exception("Cannot create a new configuration (" + solutionConfigurationName + ")");

        targetCfg.Activate();
        var changed = false;

        SetProjectSelection(currentProject, solutionConfigurationName, targetCfg, ref changed);

        // The same configuration name can exist once per platform (for example Debug|Win32 and
        // Debug|x64), so every other platform's copy gets the same project selection.
        var existingCfgs = GetAllSolutionConfigurations(sol, solutionConfigurationName);
        if (existingCfgs.Count > 1)
        {
            foreach (var otherCfg in existingCfgs)
            {
                if (otherCfg != targetCfg)
                    SetProjectSelection(currentProject, solutionConfigurationName, otherCfg, ref changed);
            }
        }

        if (changed)
        {
            currentProject.RunConfigurationSanityCheck();
            List<string> affectedProjects;
            // Closes the solution, edits the file and reopens it, so the DTE objects obtained
            // above are not used after this call.
            FixSolutionConfigurationForSpecificProject(sol, solutionConfigurationName, currentProject.GetProjectName(), out affectedProjects);

            // A non-empty list means the project was not found in the file, or some platform lacks
            // this configuration name, so the user is asked to check by hand.
            if (affectedProjects != null && affectedProjects.Count > 0)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("Warning: VisualGDB was unable to update solution configurations for the following projects:\r\n");
                foreach (var proj in affectedProjects)
                    sb.AppendFormat("\t{0}\r\n", Path.GetFileNameWithoutExtension(proj));
                sb.Append("Please go to Configuration Manager and recheck configurations selected for those projects.");

                ErrorLog.ShowMessageBox(sb.ToString());
            }

            // Reopening the solution inside the fix leaves a different configuration active, so
            // the target is looked up again with createIfMissing false and reactivated.
            var psc = FindOrCreateSolutionConfiguration(sol, solutionConfigurationName, platformName, false);
            if (psc != null)
                psc.Activate();
        }
        changedProjectSelection = changed;
    }

    /// <summary>
    /// Walks the configuration's 1-based COM context collection and finds the current project's
    /// context by a case-insensitive name match. It marks that context to build and assigns the
    /// configuration name.
    /// </summary>
    static void SetProjectSelection(IProjectItem currentProject, string solutionConfigurationName,
        SolutionConfiguration2 targetCfg, ref bool changed)
    {
        SolutionContexts ctx = targetCfg.SolutionContexts;
        for (int i = 1, cnt = ctx.Count; i <= cnt; i++)
        {
            // A failure on one context is swallowed so the remaining contexts are still visited.
            try
            {
                SolutionContext context = ctx.Item(i);
                if (StringComparer.CurrentCultureIgnoreCase.Compare(context.ProjectName, currentProject.GetProjectName()) == 0)
                {
                    context.ShouldBuild = true;
                    context.ConfigurationName = solutionConfigurationName;
                    // Reading the name back detects when the context kept its old value; only that
                    // case sets changed, which later triggers the file-level fix in
                    // ApplyConfiguration.
                    if (context.ConfigurationName != solutionConfigurationName)
                    {
                        changed = true;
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
    /// Matches by name and by platform, where a null platformName means the active configuration's
    /// platform. Example: with Release|x64 active, asking for Debug with null finds Debug|x64 if it
    /// exists. If only Debug|Win32 exists, that is returned instead. If no Debug exists at all, a
    /// new one is copied from Release when createIfMissing is set.
    /// </summary>
    static SolutionConfiguration2 FindOrCreateSolutionConfiguration(Solution soln, string name, string platformName, bool createIfMissing)
    {
        string defaultPlatform = null;
        string defaultConfiguration = null;
        if (soln.SolutionBuild.ActiveConfiguration != null)
        {
            defaultConfiguration = soln.SolutionBuild.ActiveConfiguration.Name;
            defaultPlatform = ((SolutionConfiguration2)soln.SolutionBuild.ActiveConfiguration).PlatformName;
        }

        SolutionConfiguration2 any = null;

        // When several entries share the name and none matches the platform, any ends up holding
        // the last one enumerated.
        foreach (SolutionConfiguration2 c in soln.SolutionBuild.SolutionConfigurations)
        {
            if (c.Name == name)
            {
                any = c;
                if (c.PlatformName == (platformName ?? defaultPlatform))
                    return c;
            }
        }

        if (any != null)
            return any;

        if (!createIfMissing)
            return null;

        // Copies settings from the active configuration's name; when nothing is active,
        // defaultConfiguration stays null.
        return (EnvDTE80.SolutionConfiguration2)soln.SolutionBuild.SolutionConfigurations.Add(name, defaultConfiguration, false);
    }

    /// <summary>
    /// Returns every platform's copy of the named configuration, in enumeration order; the list is
    /// empty when none exist.
    /// </summary>
    static List<SolutionConfiguration2> GetAllSolutionConfigurations(Solution soln, string name)
    {
        List<SolutionConfiguration2> list = new List<SolutionConfiguration2>();
        foreach (SolutionConfiguration2 c in soln.SolutionBuild.SolutionConfigurations)
        {
            if (c.Name == name)
                list.Add(c);
        }

        return list;
    }

    //This function will close the [loaded] solution, set the project state in the file and will re-open the solution
    static void FixSolutionConfigurationForSpecificProject(Solution soln, string configName, string projectFile, out List<string> affectedProjectNames)
    {
        // The file must exist on disk because the edit works on the file, not on the in-memory
        // solution.
        var solutionFile = soln.FullName;
        if (!File.Exists(solutionFile))
            throw new Exception("Solution file does not exist: " + solutionFile);

        // Closes with saving so the file holds the current state before it is parsed; the finally
        // block below reopens it even if parsing or saving throws.
        soln.Close(true);
        affectedProjectNames = null;

        try
        {
            var sln = new SolutionFile(solutionFile);
            var project = sln.FindProject(projectFile);
            if (project == null)
            {
                affectedProjectNames = new List<string>();
                affectedProjectNames.Add(Path.GetFileName(projectFile));
                return;
            }

            int missingCount = 0;

            // Each value holds one platform's configurations keyed by configuration name;
            // platforms that lack configName are counted rather than created.
            foreach (var c in sln.Configurations.Values)
            {
                if (!c.TryGetValue(configName, out var cfg))
                {
                    missingCount++;
                    continue;
                }

                // Looks up the project's entry by its GUID within this configuration; when there
                // is none, a new PlatformEntry tied to this configuration and project is built
                // before the name is set.
                if (!cfg.TryGetValue(project.ProjectGuid, out var entry))
                    entry = new SolutionFile.PlatformEntry
                    {
                        Config = cfg,
                        Project = project
                    };

                entry.SetConfiguration(configName);
            }

            if (missingCount != 0)
            {
                affectedProjectNames = new List<string>();
                affectedProjectNames.Add(Path.GetFileName(projectFile));
            }

            sln.Save();
        }
        finally
        {
            soln.Open(solutionFile);
        }
    }

    /// <summary>
    /// Uses the configuration with this name on the active platform, creating it if needed. It sets
    /// ShouldBuild only for contexts whose project name is a key in the dictionary and leaves other
    /// projects as they are. Key matching follows the dictionary's own comparer, and failing
    /// contexts are skipped.
    /// </summary>
    public static void SetShouldBuild(Solution sol, Dictionary<string, bool> projectNameToSelection, string solutionConfigurationName)
    {
        var ctx = FindOrCreateSolutionConfiguration(sol, solutionConfigurationName, null, true).SolutionContexts;
        for (int i = 1, cnt = ctx.Count; i <= cnt; i++)
        {
            try
            {
                SolutionContext context = ctx.Item(i);
                {
                    if (projectNameToSelection.TryGetValue(context.ProjectName, out var selected))
                        context.ShouldBuild = selected;
                }
            }
            catch
            {
            }
        }
    }
    /// <summary>
    /// Nonzero while ReloadSolutionWithChanges is reopening the solution.
    /// </summary>
    public static int OpeningCount
    {
        get
        {
            return _GDBCompletionDeferred;
        }
    }

    /// <summary>
    /// Returns false without touching anything when some solution configuration already uses this
    /// platform; otherwise adds the platform through a full save, close, edit and reopen cycle.
    /// </summary>
    public static bool AddPlatformToSolution(DTE dte, string platformName, IEnumerable<string> configurationsToAdd, bool clearExisting = false, Action preflightAction = null)
    {
        var existing = ((SolutionBuild2)dte.Solution.SolutionBuild).SolutionConfigurations
            .OfType<SolutionConfiguration2>()
            .FirstOrDefault(c => c.PlatformName == platformName);

        if (existing != null)
            return false;

        return ReloadSolutionWithChanges(dte, new string[] { platformName }, configurationsToAdd, null, null, clearExisting, preflightAction);
    }

    /// <summary>
    /// Returns true after the edited file has been saved and reopened. If editing or saving throws,
    /// the solution is still reopened and the exception is rethrown.
    /// </summary>
    public static bool ReloadSolutionWithChanges(DTE dte, IEnumerable<string> platformsToAdd, IEnumerable<string> configurationsToAdd,
        IEnumerable<string> platformsToRemove, IEnumerable<string> configurationsToRemove, bool clearExisting = false, Action preflightAction = null)
    {
        //We need to make sure that projects are loaded from files and not from memory
        if (preflightAction != null)
            preflightAction();
        else
            dte.Solution.SaveAs(dte.Solution.FullName);

        // Each project is saved too, so the file contents match what is in memory before the
        // solution is closed without saving.
        foreach (Project p in new DebugCommandHost.ProjectEnumerator(dte).Projects)
            p.Save("");

        var solutionFile = dte.Solution.FullName;
        dte.Solution.Close(false);
        try
        {
        var s = new SolutionFile(solutionFile);

        // Collects the distinct configuration names across all platforms before clearExisting
        // wipes them, so a newly added platform still receives every existing name.
        var configNames = s.Configurations.Values.SelectMany(c => c.Values).Select(n => n.ConfigName).Distinct().ToArray();

        if (clearExisting)
        {
            s.Configurations.Clear();
            s.ConfigurationLines.Clear();
        }

        // A new platform gets one entry per known configuration name, plus one section line
        // "Name|Platform" for each.
        foreach (var platform in platformsToAdd)
        {
            var cfg = new SolutionFile.ProjectConfigs { PlatformName = platform };

            foreach (var configName in configNames)
            {
                var entry = CreateConfigEntry(s, cfg, configName);

                cfg[configName] = entry;
                s.ConfigurationLines.Add(new SolutionFile.SectionLine(configName + "|" + platform));
            }

            s.Configurations[platform] = cfg;
        }

        if (configurationsToAdd != null)
        {
            // The set of existing lines is taken once, before the loop, and is used to avoid
            // adding a "Name|Platform" line that the file already has.
            var existingLines = DataExtensions.ToHashSet<string>(s.ConfigurationLines.Select(l => l.Text), null);
            foreach (var kv in s.Configurations)
            {
                // Each requested configuration name is added to every platform, including
                // platforms added just above.
                foreach (var configName in configurationsToAdd)
                {
                    if (!kv.Value.ContainsKey(configName))
                        kv.Value[configName] = CreateConfigEntry(s, kv.Value, configName);

                    string line = configName + "|" + kv.Key;
                    if (!existingLines.Contains(line))
                        s.ConfigurationLines.Add(new SolutionFile.SectionLine(line));
                }
            }
        }

        if (platformsToRemove != null)
        {
            foreach (var platform in platformsToRemove)
                s.Configurations.Remove(platform);
        }

        if (configurationsToRemove != null)
        {
            foreach (var cfg in s.Configurations.Values)
            {
                foreach (var configName in configurationsToRemove)
                    cfg.Remove(configName);
            }
        }

        // Section lines are split at '|' into configuration and platform. A line is dropped if
        // either half was removed, and only lines that yield both halves are considered.
        if (platformsToRemove != null || configurationsToRemove != null)
        {
            var removedPlatforms = DataExtensions.ToHashSet<string>(DataExtensions.EnsureNotNull<string>(platformsToRemove), null);
            var removedConfigurations = DataExtensions.ToHashSet<string>(DataExtensions.EnsureNotNull<string>(configurationsToRemove), null);
            // Iterates backwards so RemoveAt does not shift lines that have not yet been checked.
            for (int i = s.ConfigurationLines.Count - 1; i >= 0; i--)
            {
                var pair = PairSplitter.Split(s.ConfigurationLines[i].Text, '|', null, null);
                if (pair.Key != null && pair.Value != null)
                {
                    if (removedConfigurations.Contains(pair.Key) || removedPlatforms.Contains(pair.Value))
                        s.ConfigurationLines.RemoveAt(i);
                }
            }
        }

        s.Save();
        }
        catch
        {
            // The counter stays raised only during Open, and the decrement in finally keeps it
            // balanced even if reopening fails.
            Interlocked.Increment(ref _GDBCompletionDeferred);
            try
            {
                dte.Solution.Open(solutionFile);
            }
            finally
            {
                Interlocked.Decrement(ref _GDBCompletionDeferred);
            }
            throw;
        }

        try
        {
            Interlocked.Increment(ref _GDBCompletionDeferred);
            dte.Solution.Open(solutionFile);
        }
        finally
        {
            Interlocked.Decrement(ref _GDBCompletionDeferred);
        }

        return true;
    }

    /// <summary>
    /// Builds one configuration's entry for a platform, with ActiveCfg and Build.0 lines. Only
    /// projects whose type GUID equals SolutionEventListener.ProjectTypeFilter or
    /// AdvancedProjectFactory's GUID get a line; other projects get no entry.
    /// </summary>
    static SolutionFile.ConfigEntry CreateConfigEntry(SolutionFile s, SolutionFile.ProjectConfigs platform, string configName)
    {
        var cfg = new SolutionFile.ConfigEntry { ConfigName = configName, Platform = platform };

        var guid = typeof(VisualGDB.VSPackage.AdvancedProjectFactory).GUID;

        foreach (var project in s.Projects)
        {
            if (project.TypeGuid == SolutionEventListener.ProjectTypeFilter || project.TypeGuid == guid)
            {
                cfg[project.ProjectGuid] = new SolutionFile.PlatformEntry
                {
                    Lines = new Dictionary<string, SolutionFile.ConfigLine>
                        {
                            { "ActiveCfg", new SolutionFile.ConfigLine(project, cfg, "ActiveCfg") },
                            { "Build.0", new SolutionFile.ConfigLine(project, cfg, "Build.0") }
                        }
                };
            }
        }

        return cfg;
    }

    /// <summary>
    /// Any exception is swallowed, so on failure the solution is left as it was, or reopened by the
    /// inner finally.
    /// </summary>
    public static void RemovePlatformsFromSolutionFile(DTE dte, Predicate<string> isPlatformSupported)
    {
        try
        {
            var invalidConfigs = new List<SolutionConfiguration2>();
            var supportedPlatforms = new Dictionary<string, bool>();
            // Works on a snapshot of the configuration collection and sorts each configuration
            // into unsupported entries or supported platform names.
            foreach (var cfg in EnumerableHelpers.Snapshot<SolutionConfiguration2>(EnumerableHelpers.CastItems<SolutionConfiguration2>(dte.Solution.SolutionBuild.SolutionConfigurations)))
            {
                if (!isPlatformSupported(cfg.PlatformName))
                    invalidConfigs.Add(cfg);
                else
                    supportedPlatforms[cfg.PlatformName] = true;
            }

            // The file is rewritten only when at least two configurations are unsupported and at
            // least one supported platform exists.
            if (invalidConfigs.Count >= 2 && supportedPlatforms.Count > 0)
            {
                //We are in trouble. We can only fix the solution by re-writing the file
                string solutionFile = dte.Solution.FullName;
                dte.Solution.Close(true);
                try
                {
                    List<string> lines = new List<string>();
                    Regex startOfSolutionConfigurationPlatforms = new Regex("^[ \\t]*GlobalSection\\(SolutionConfigurationPlatforms\\)[ \\t]+=[ \\t]+preSolution[ \\t]*$");
                    Regex endOfSolutionConfigurationPlatforms = new Regex("^[ \\t]*EndGlobalSection[ \\t]*$");
                    // Captures "Config|Platform = Config|Platform": groups 1 and 2 are the left
                    // side, groups 3 and 4 the right side.
                    Regex solutionConfigurationPair = new Regex("^[ \\t]*([^|]+)\\|([^|]+)[ \\t]+=[ \\t]+([^|]+)\\|([^|]+)[ \\t]*$");
                    bool insideSolutionConfiguraitonPlatforms = false;
                    bool haveSolutionConfiguraitonPlatforms = false;
                    foreach (var line in System.IO.File.ReadAllLines(solutionFile))
                    {
                        bool skip = false;

                        // Only the first SolutionConfigurationPlatforms section is processed;
                        // haveSolutionConfiguraitonPlatforms stops a later section header from
                        // matching again.
                        if (!haveSolutionConfiguraitonPlatforms && startOfSolutionConfigurationPlatforms.IsMatch(line))
                            insideSolutionConfiguraitonPlatforms = haveSolutionConfiguraitonPlatforms = true;
                        else if (insideSolutionConfiguraitonPlatforms)
                        {
                            if (endOfSolutionConfigurationPlatforms.IsMatch(line))
                                insideSolutionConfiguraitonPlatforms = false;
                            else
                            {
                                var match = solutionConfigurationPair.Match(line);
                                // Drops a line only when both sides name the same configuration
                                // and platform and that platform is in supportedPlatforms; lines
                                // that do not match the pattern are kept.
                                if (match.Success && match.Groups[1].Value == match.Groups[3].Value && match.Groups[2].Value == match.Groups[4].Value && supportedPlatforms.ContainsKey(match.Groups[2].Value))
                                    skip = true;
                            }
                        }

                        if (!skip)
                            lines.Add(line);
                    }

                    System.IO.File.WriteAllLines(solutionFile, lines.ToArray());
                }
                finally
                {
                    dte.Solution.Open(solutionFile);
                }
            }

        }
        catch
        {
        }
    }
}

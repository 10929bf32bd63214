/*
 * Changes Visual Studio solution configurations and platforms in two ways: through the EnvDTE
 * automation model, and by closing the solution, rewriting its .sln file and reopening it.
 * SetSolutionConfiguration selects or creates a named configuration and points one project at it
 * in every platform. When that changed anything, it also rewrites the project's mapping lines
 * through SerializableSolution. ReloadSolution and RemovePlatforms add or drop platforms and
 * configurations on disk while the solution is closed, so the open state is saved first. A shared
 * counter is raised while ReloadSolution reopens the solution, and ReloadDepth exposes it.
 */
using EnvDTE;
using EnvDTE80;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using MeldeTia.Tools;
using VisualGDB.VSPackage;

internal class SolutionConfigurator
{
    /// <summary>
    /// Count of solution reopenings in progress inside ReloadSolution. It is changed only through
    /// Interlocked, so concurrent reloads keep it consistent, and zero means none is running.
    /// </summary>
    static int _SolutionUpdateSuppressionDepth;

    /// <summary>
    /// Needs an open solution, and on return the solution may have been closed and reopened.
    /// ChangesDone is true when, for some context of the project, the configuration name read back
    /// after assignment differed from BuildVariant.
    /// </summary>
    public static void SetSolutionConfiguration(Solution sln, IProjectHandle prj, string BuildVariant, string BuildArchitecture, bool warnAboutInvalidPlatforms, out bool ChangesDone)
    {
        // Passing true creates the configuration when none with that name exists, so null here
        // means even creation failed.
        var active = FindSolutionConfiguration(sln, BuildVariant, BuildArchitecture, true);
        if (active == null)
            throw new Exception("Cannot create a new configuration (" + BuildVariant + ")");
        active.Activate();
        bool changed = false;
        SetPropertiesForActiveConfigAndPlatform(prj, BuildVariant, active, ref changed);
        // The same configuration name can exist once per platform, e.g. Debug for Win32 and for
        // x64. Each copy gets the same project setting, so the result does not depend on which
        // platform is active.
        var altConfigs = FindSolutionConfigurations(sln, BuildVariant);

        if (altConfigs.Count > 1)
            foreach (var cfg in altConfigs)
                if (cfg != active)
                    SetPropertiesForActiveConfigAndPlatform(prj, BuildVariant, cfg, ref changed);

        if(changed)
        {
            // The project is saved before the call below closes the solution and rewrites its
            // file.
            prj.Save();
            List<string> errors;
            // Closes the solution, edits this project's mapping lines in the .sln file and reopens
            // it. errors collects the file names of projects it could not fully update.
            SetProjectPlatformsToSelectedConfiguration(sln, BuildVariant, prj.GetUniqueName(), out errors);

            if (errors != null && errors.Count > 0)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("Warning: VisualGDB was unable to update solution configurations for the following projects:\r\n");
                foreach (var error in errors)
                    sb.AppendFormat("\t{0}\r\n", Path.GetFileNameWithoutExtension(error));
                sb.Append("Please go to Configuration Manager and recheck configurations selected for those projects.");

                Dialogs2.ShowMessage(sb.ToString());
            }

            // Looked up again, without creating, because the configuration activated earlier came
            // from the solution instance that was closed and reopened above.
            var active2 = FindSolutionConfiguration(sln, BuildVariant, BuildArchitecture, false);
            if (active2 != null)
                active2.Activate();
        }
        ChangesDone = changed;
    }

    /// <summary>
    /// Nonzero while ReloadSolution is reopening the solution file.
    /// </summary>
    public static int ReloadDepth
    {
        get { return _SolutionUpdateSuppressionDepth; }
    }

    /// <summary>
    /// Returns false without touching anything when some configuration already uses platformName.
    /// Otherwise the platform is added with every configuration name already in the file, through a
    /// full close, rewrite and reopen cycle.
    /// </summary>
    public static bool AddSolutionConfiguration(DTE dte, string platformName, IEnumerable<string> configurations, bool clearExistingConfigs = false, Action prepareToSave = null)
    {
        var existing = (dte.Solution.SolutionBuild as SolutionBuild2).SolutionConfigurations
            .OfType<SolutionConfiguration2>()
            .FirstOrDefault(cfg => cfg.PlatformName == platformName);
        if (existing != null)
            return false;

        return ReloadSolution(dte, new string[] { platformName }, configurations, null, null, clearExistingConfigs, prepareToSave);
    }

    /// <summary>
    /// Returns true after a successful rewrite and reopen; a failure while rewriting reopens the
    /// unchanged file and rethrows. The rewrite runs in order: add platforms, add configurations,
    /// remove platforms, remove configurations, then drop matching Configuration|Platform lines.
    /// </summary>
    public static bool ReloadSolution(DTE dte, IEnumerable<string> addPlatforms, IEnumerable<string> addConfigurations, IEnumerable<string> removePlatforms, IEnumerable<string> removeConfigurations, bool clearExistingConfigs = false, Action prepareToSave = null)
    {
        //Neither Sln.Save nor Sln.SaveAs save everything.
        //Project files don't contain configs or platforms, so they don't get saved. They have to be saved explicitly.
        if (prepareToSave != null)
            prepareToSave();
        else
            dte.Solution.SaveAs(dte.Solution.FullName);

        // Each project is saved explicitly because the solution is closed with false below, which
        // does not save.
        foreach (Project prj in new DebuggerBridge.ProjectEnumerator(dte).AllProjects)
            prj.Save("");

        string SlnPath = dte.Solution.FullName;
        dte.Solution.Close(false);
        try
        {
        var sd = new SerializableSolution(SlnPath);
        // Collected before any clearing, so new platforms get every configuration name the file
        // had. For example, Debug and Release found under Win32 and x64 give [Debug, Release].
        string[] configurations = sd.Platforms.Values
            .SelectMany(platform => platform.Values)
            .Select(cfg => cfg.ConfigurationName)
            .Distinct()
            .ToArray();

        // With clearExistingConfigs the old platforms and lines are dropped, but configurations
        // still holds their names, so added platforms are rebuilt with them.
        if (clearExistingConfigs)
        {
            sd.Platforms.Clear();
            sd.ConfigurationPlatforms.Clear();
        }

        foreach (string platformName in addPlatforms)
        {
            // Adding ARM with configurations [Debug, Release] creates two platform configurations
            // and the lines Debug|ARM and Release|ARM.
            var platform = new SerializableSolution.SolutionPlatform { Name = platformName };
            foreach (string configuration in configurations)
            {
                var newConfig = CreatePlatformConfiguration(sd, platform, configuration);
                platform[configuration] = newConfig;
                sd.ConfigurationPlatforms.Add(new SerializableSolution.ConfigurationPlatformLine(configuration + "|" + platformName));
            }
            sd.Platforms[platformName] = platform;
        }

        if (addConfigurations != null)
        {
            // Snapshot of the lines present before this loop, so a Configuration|Platform line
            // that is already in the file is not added again.
            var existingLines = sd.ConfigurationPlatforms.Select(line => line.Text).ToHashSet();

            foreach (var platform in sd.Platforms)
            {
                foreach (var configuration in addConfigurations)
                {
                    // An existing configuration under a platform is kept as it is; only missing
                    // ones are created.
                    if (!platform.Value.ContainsKey(configuration))
                        platform.Value[configuration] = CreatePlatformConfiguration(sd, platform.Value, configuration);

                    string name = configuration + "|" + platform.Key;
                    if (existingLines.Contains(name))
                        continue;

                    sd.ConfigurationPlatforms.Add(new SerializableSolution.ConfigurationPlatformLine(name));
                }
            }
        }

        if (removePlatforms != null)
        {
            foreach (var platformName in removePlatforms)
                sd.Platforms.Remove(platformName);
        }

        if (removeConfigurations != null)
        {
            foreach (var platform in sd.Platforms.Values)
            {
                foreach (var configuration in removeConfigurations)
                {
                    platform.Remove(configuration);
                }
            }
        }

        if (removePlatforms != null || removeConfigurations != null)
        {
            // Either list may be null, and EnsureNotNull lets both sets be built anyway.
            var removedPlatforms = removePlatforms.EnsureNotNull().ToHashSet();
            var removedConfigurations = removeConfigurations.EnsureNotNull().ToHashSet();

            // Walks backwards so RemoveAt does not shift entries not yet visited.
            for (int i = sd.ConfigurationPlatforms.Count - 1; i >= 0; i--)
            {
                // Splits a line such as Debug|x64 at the pipe. The first part is checked against
                // removed configurations and the second against removed platforms, and lines
                // lacking either part are kept.
                var config = TracePathParser.SplitIntoKeyAndValue(sd.ConfigurationPlatforms[i].Text, '|', null, null);
                if (config.Key != null && config.Value != null)
                {
                    if (removedConfigurations.Contains(config.Key) || removedPlatforms.Contains(config.Value))
                        sd.ConfigurationPlatforms.RemoveAt(i);
                }
            }
        }

        sd.Save();
        }
        catch
        {
            // A failed rewrite reopens the solution as it is on disk before passing the error on.
            Interlocked.Increment(ref _SolutionUpdateSuppressionDepth);
            try
            {
                dte.Solution.Open(SlnPath);
            }
            finally
            {
                Interlocked.Decrement(ref _SolutionUpdateSuppressionDepth);
            }
            throw;
        }

        try
        {
            // The counter is raised for the duration of the reopen and lowered in finally, even if
            // Open throws.
            Interlocked.Increment(ref _SolutionUpdateSuppressionDepth);
            dte.Solution.Open(SlnPath);
        }
        finally
        {
            Interlocked.Decrement(ref _SolutionUpdateSuppressionDepth);
        }

        return true;
    }

    /// <summary>
    /// Builds the entry for one configuration under one platform. ActiveCfg and Build.0 lines are
    /// added only for projects whose type GUID is Visual C++ or the package's
    /// AdvancedProjectFactory; other projects get no mapping.
    /// </summary>
    private static SerializableSolution.PlatformConfiguration CreatePlatformConfiguration(SerializableSolution sln, SerializableSolution.SolutionPlatform platform, string configuration)
    {
        var result = new SerializableSolution.PlatformConfiguration { ConfigurationName = configuration, Platform = platform };
        foreach (var project in sln.Projects)
        {
            if (project.TypeGuid == ProjectTypeGuids.VisualCpp || project.TypeGuid == typeof(AdvancedProjectFactory).GUID)
            {
                result[project.ProjectGuid] = new SerializableSolution.ProjectConfigurationMapping
                {
                    Entries = new Dictionary<string, SerializableSolution.ProjectConfigurationLine>
                    {
                        { "ActiveCfg", new SerializableSolution.ProjectConfigurationLine(project, result, "ActiveCfg") },
                        { "Build.0", new SerializableSolution.ProjectConfigurationLine(project, result, "Build.0") },
                    }
                };
            }
        }
        return result;
    }

    /// <summary>
    /// Removes from the .sln file's SolutionConfigurationPlatforms section every entry whose
    /// platform the predicate selects. Nothing happens unless at least one platform matched and at
    /// least two configurations remain. Any exception is swallowed, so the caller is not told
    /// whether removal happened.
    /// </summary>
    public static void RemovePlatforms(DTE dte, Predicate<string> shouldRemove)
    {
        try
        {
            List<SolutionConfiguration2> remainingConfigs = new List<SolutionConfiguration2>();
            Dictionary<string, bool> removedPlatforms = new Dictionary<string, bool>();
            foreach (SolutionConfiguration2 cfg in EnumerableHelpers.ToSnapshot(EnumerableHelpers.CastAll<SolutionConfiguration2>(dte.Solution.SolutionBuild.SolutionConfigurations)))
            {
                // Each configuration is sorted by platform name into kept or removed;
                // removedPlatforms is used only as a set of names.
                if (!shouldRemove(cfg.PlatformName))
                    remainingConfigs.Add(cfg);
                else
                    removedPlatforms[cfg.PlatformName] = true;
            }

            if (remainingConfigs.Count >= 2 && removedPlatforms.Count > 0)
            {
                string SlnPath = dte.Solution.FullName;
                // Passing true saves the solution before it is closed and its file is edited as
                // text.
                dte.Solution.Close(true);
                try
                {
                    List<string> lines = new List<string>();
                    Regex rgSectionStart = new Regex("^[ \\t]*GlobalSection\\(SolutionConfigurationPlatforms\\)[ \\t]+=[ \\t]+preSolution[ \\t]*$");
                    Regex rgSectionEnd = new Regex("^[ \\t]*EndGlobalSection[ \\t]*$");
                    // Matches lines like Debug|Win32 = Debug|Win32, capturing configuration and
                    // platform on each side of the equals sign.
                    Regex rgEntry = new Regex("^[ \\t]*([^|]+)\\|([^|]+)[ \\t]+=[ \\t]+([^|]+)\\|([^|]+)[ \\t]*$");
                    bool insideSection = false;
                    bool sectionFound = false;

                    foreach (string line in File.ReadAllLines(SlnPath))
                    {
                        // Only the first SolutionConfigurationPlatforms section is edited; any
                        // later one is copied unchanged.
                        if (!sectionFound && rgSectionStart.IsMatch(line))
                        {
                            insideSection = sectionFound = true;
                        }
                        else if (insideSection)
                        {
                            if (rgSectionEnd.IsMatch(line))
                                insideSection = false;
                            else
                            {
                                Match m = rgEntry.Match(line);
                                // A line is dropped only when both sides name the same
                                // configuration and platform and that platform is removed. For
                                // example, Debug|ARM = Debug|ARM goes, while Debug|ARM =
                                // Debug|Win32 stays.
                                if (m.Success && m.Groups[1].Value == m.Groups[3].Value && m.Groups[2].Value == m.Groups[4].Value && removedPlatforms.ContainsKey(m.Groups[2].Value))
                                    continue;
                            }
                        }
                        lines.Add(line);
                    }

                    File.WriteAllLines(SlnPath, lines.ToArray());
                }
                finally
                {
                    // Reopened in finally, so the solution comes back even when reading or writing
                    // the file fails.
                    dte.Solution.Open(SlnPath);
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Finds the context whose project name equals prj's unique name, ignoring case, turns building
    /// on and assigns BuildVariant. changed becomes true when the name read back differs from
    /// BuildVariant, and that read-back value is then assigned again. The flag is never reset to
    /// false here, so one flag covers several calls.
    /// </summary>
    private static void SetPropertiesForActiveConfigAndPlatform(IProjectHandle prj, string BuildVariant, SolutionConfiguration2 active, ref bool changed)
    {
        SolutionContexts ctx = active.SolutionContexts;
        int iCount = ctx.Count;
        // SolutionContexts is indexed from 1, and a failure on one item is ignored so the rest are
        // still processed.
        for (int i = 1; i <= iCount; i++)
        {
            try
            {
                SolutionContext item = ctx.Item(i);
                if (StringComparer.CurrentCultureIgnoreCase.Compare(item.ProjectName, prj.GetUniqueName()) == 0)
                {
                    item.ShouldBuild = true;
                    item.ConfigurationName = BuildVariant;
                    if (item.ConfigurationName != BuildVariant)
                    {
                        changed = true;
                        item.ConfigurationName = item.ConfigurationName;
                    }
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Returns the configuration with this name whose platform equals platform, or the active
    /// platform when platform is null. Failing that, it returns the last configuration with that
    /// name on any platform. Only when no configuration has the name and createIfMissing is set is
    /// one added, copied from the active configuration's name with propagation to projects turned
    /// off.
    /// </summary>
    private static SolutionConfiguration2 FindSolutionConfiguration(Solution sln, string name, string platform, bool createIfMissing)
    {
        string activeName = null;
        string activePlatform = null;
        if (sln.SolutionBuild.ActiveConfiguration != null)
        {
            activeName = sln.SolutionBuild.ActiveConfiguration.Name;
            activePlatform = ((SolutionConfiguration2)sln.SolutionBuild.ActiveConfiguration).PlatformName;
        }

        SolutionConfiguration2 result = null;
        foreach (SolutionConfiguration2 cfg in sln.SolutionBuild.SolutionConfigurations)
        {
            if (cfg.Name == name)
            {
                result = cfg;
                if (cfg.PlatformName == (platform ?? activePlatform))
                    return cfg;
            }
        }

        if (result != null)
            return result;

        if (!createIfMissing)
            return null;

        return (SolutionConfiguration2)sln.SolutionBuild.SolutionConfigurations.Add(name, activeName, false);
    }

    /// <summary>
    /// Every configuration with this name, one for each platform that has it, in enumeration order.
    /// </summary>
    private static List<SolutionConfiguration2> FindSolutionConfigurations(Solution sln, string name)
    {
        List<SolutionConfiguration2> result = new List<SolutionConfiguration2>();
        foreach (SolutionConfiguration2 cfg in sln.SolutionBuild.SolutionConfigurations)
        {
            if (cfg.Name == name)
                result.Add(cfg);
        }
        return result;
    }

    /// <summary>
    /// Saves and closes the solution, then edits the .sln so the project maps to the configuration
    /// in each platform that has it, saves the file and reopens. errors stays null on full success.
    /// It holds the project's file name if the project is not in the file or some platform lacks
    /// the configuration.
    /// </summary>
    private static void SetProjectPlatformsToSelectedConfiguration(Solution sln, string configuration, string projectPath, out List<string> errors)
    {
        string SlnPath = sln.FullName;
        // Checked before closing, so a missing file leaves the solution open.
        if (!File.Exists(SlnPath))
            throw new Exception("Solution file does not exist: " + SlnPath);

        sln.Close(true);
        errors = null;

        try
        {
            var sd = new SerializableSolution(SlnPath);
            var project = sd.FindProject(projectPath);
            if (project == null)
            {
                errors = new List<string>();
                errors.Add(Path.GetFileName(projectPath));
                // The finally below still reopens the solution after this early return.
                return;
            }

            int missingConfigurations = 0;
            foreach (var platform in sd.Platforms.Values)
            {
                SerializableSolution.PlatformConfiguration platformConfig;
                if (!platform.TryGetValue(configuration, out platformConfig))
                    missingConfigurations++;
                else
                {
                    SerializableSolution.ProjectConfigurationMapping mapping;
                    if (!platformConfig.TryGetValue(project.ProjectGuid, out mapping))
                        mapping = new SerializableSolution.ProjectConfigurationMapping { Configuration = platformConfig, Project = project };
                    mapping.Apply(configuration);
                }
            }

            // For example, three platforms where one has no configuration of that name give 1, and
            // the project is reported even though the other two were updated.
            if (missingConfigurations != 0)
            {
                errors = new List<string>();
                errors.Add(Path.GetFileName(projectPath));
            }

            // Saved even when some platforms lacked the configuration, so the updates to the
            // others are kept.
            sd.Save();
        }
        finally
        {
            sln.Open(SlnPath);
        }
    }

    /// <summary>
    /// Sets ShouldBuild for each project context of config whose project name is a key of types;
    /// other projects are left unchanged. The configuration is looked up on the active platform,
    /// falls back to any platform, and is created if absent. Errors on single items are ignored.
    /// </summary>
    public static void ApplyBuildFlags(Solution sln, Dictionary<string, bool> types, string config)
    {
        SolutionContexts ctx = FindSolutionConfiguration(sln, config, null, true).SolutionContexts;
        int iCount = ctx.Count;
        for (int i = 1; i <= iCount; i++)
        {
            try
            {
                SolutionContext item = ctx.Item(i);
                bool value;
                if (types.TryGetValue(item.ProjectName, out value))
                    item.ShouldBuild = value;
            }
            catch
            {
            }
        }
    }
}

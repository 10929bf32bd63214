/*
 * Reads a Visual Studio solution (.sln) into memory, lets callers look up projects and edit their
 * build-configuration entries, and writes the file back. The constructor makes one pass over the
 * lines. Project headers become SolutionProject objects with their dependency GUIDs.
 * SolutionConfigurationPlatforms body lines become GlobalSectionLine objects. Each
 * ProjectConfigurationPlatforms line becomes a ProjectConfigEntry, filed under a ConfigGroup, a
 * ConfigPlatform and a ProjectBuildEntry. Save uses the recorded start and end indexes of both
 * sections to splice the regenerated sections between the original lines, so Lines and those four
 * indexes must stay as the constructor left them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

public class SolutionFile
{
    /// <summary>
    /// Raw file content. Save copies every line outside the two regenerated sections from here, by
    /// index.
    /// </summary>
    public string[] Lines;
    private string solutionPath;
    /// <summary>
    /// Body lines of SolutionConfigurationPlatforms, in file order. Save writes these in place of
    /// the original body.
    /// </summary>
    public List<GlobalSectionLine> globalSectionLines = new List<GlobalSectionLine>();
    /// <summary>
    /// Config lines are looked up here while parsing, so they can only attach to projects whose
    /// Project header was read earlier in the file.
    /// </summary>
    private Dictionary<Guid, SolutionProject> projectsByGuid = new Dictionary<Guid, SolutionProject>();
    public List<SolutionProject> projects = new List<SolutionProject>();
    /// <summary>
    /// Four-level tree: key from regex group 4 → ConfigPlatform keyed by group 3 →
    /// ProjectBuildEntry keyed by project GUID → entry keyed by names such as "ActiveCfg".
    /// </summary>
    public Dictionary<string, ConfigGroup> configurations = new Dictionary<string, ConfigGroup>();
    /// <summary>
    /// Project config lines whose GUID has no Project header. Save writes them verbatim after all
    /// rebuilt entries.
    /// </summary>
    public List<string> unparsedLines = new List<string>();
    /// <summary>
    /// Line indexes of each section's header and of its EndGlobalSection line. -1 means the line
    /// was not seen, and the constructor requires both project-section indexes.
    /// </summary>
    public int projectConfigStart = -1;
    public int projectConfigEnd = -1;
    public int solutionConfigStart = -1;
    public int solutionConfigEnd = -1;

    public SolutionFile(string path)
    {
        solutionPath = path;
        Regex projectRegex = new Regex("Project\\(\"(\\{[A-Fa-f0-9-]+\\})\"\\) = \"([^\"]+)\", \"([^\"]+)\", \"(\\{[A-Fa-f0-9-]+\\})\"");
        // For "\t\t{GUID}.Debug|Win32.Build.0 = Debug|Win32" the groups are: 1 "\t\t", 2 "{GUID}",
        // 3 "Debug", 4 "Win32", 5 "Build.0", 6 "Debug", 7 "Win32", 8 "". Group 4 cannot hold a
        // dot, so the first dot after it starts the entry key.
        Regex projectConfigRegex = new Regex("^(.*)(\\{[A-Fa-f0-9-]+\\})\\.([^|]+)\\|([^|.]+)\\.([^ ]+) = ([^|]+)\\|([^|]+)(.*)$");
        // Groups: leading indent, key, value up to its last non-blank character, and trailing
        // blanks.
        Regex globalLineRegex = new Regex("^([ \t]+)([^ \t].*)[ \t]*=[ \t]*(.*[^ \t])([ \t]*)");
        // Only group 1, the left-hand GUID, is kept as the dependency.
        Regex dependencyRegex = new Regex("(\\{[A-Fa-f0-9-]+\\}) = (\\{[A-Fa-f0-9-]+\\})");
        bool inSolutionConfig = false;
        bool inProjectConfig = false;

        Lines = File.ReadAllLines(path);
        for (int i = 0; i < Lines.Length; i++)
        {
            string line = Lines[i];
            Match match = projectRegex.Match(line);
            if (match.Success)
            {
                Guid projectGuid = new Guid(match.Groups[4].ToString());
                Guid typeGuid = new Guid(match.Groups[1].ToString());
                string name = match.Groups[2].ToString();
                string projectPath = match.Groups[3].ToString();
                // The line after a Project header is always read. If it opens ProjectDependencies,
                // lines are consumed until EndProjectSection or EndProject. Either way, the
                // section checks below then run on the current line, not on the header.
                i++;
                line = Lines[i];
                List<Guid> dependencies = new List<Guid>();
                if (line.TrimStart().StartsWith("ProjectSection(ProjectDependencies)"))
                {
                    i++;
                    line = Lines[i];
                    while (!line.TrimStart().StartsWith("EndProjectSection") && !line.TrimStart().StartsWith("EndProject"))
                    {
                        Match dependencyMatch = dependencyRegex.Match(line);
                        if (dependencyMatch.Success)
                            dependencies.Add(new Guid(dependencyMatch.Groups[1].ToString()));
                        i++;
                        line = Lines[i];
                    }
                }

                SolutionProject project = new SolutionProject { Name = name, Path = projectPath, ProjectGuid = projectGuid, Dependencies = dependencies, TypeGuid = typeGuid };
                // A repeated project GUID replaces the earlier object in the lookup, but both
                // objects stay in projects.
                projectsByGuid[projectGuid] = project;
                projects.Add(project);
            }

            // Header and closing lines only set the flags and record indexes; body lines fall
            // through to the branches below. EndGlobalSection only closes the section that is
            // open, since every global section ends with that keyword.
            if (line.TrimStart().StartsWith("GlobalSection(SolutionConfigurationPlatforms)"))
            {
                inSolutionConfig = true;
                solutionConfigStart = i;
            }
            else if (inSolutionConfig && line.TrimStart().StartsWith("EndGlobalSection"))
            {
                inSolutionConfig = false;
                solutionConfigEnd = i;
            }
            else if (line.TrimStart().StartsWith("GlobalSection(ProjectConfigurationPlatforms)"))
            {
                inProjectConfig = true;
                projectConfigStart = i;
            }
            else if (inProjectConfig && line.TrimStart().StartsWith("EndGlobalSection"))
            {
                inProjectConfig = false;
                projectConfigEnd = i;
            }
            else if (inProjectConfig)
            {
                match = projectConfigRegex.Match(line);
                if (match.Success)
                {
                    Guid projectGuid = new Guid(match.Groups[2].ToString());
                    string platformName = match.Groups[3].ToString();
                    string configName = match.Groups[4].ToString();
                    string entryKey = match.Groups[5].ToString();
                    string solutionPlatform = match.Groups[6].ToString();
                    string solutionConfig = match.Groups[7].ToString();

                    SolutionProject project;
                    if (!projectsByGuid.TryGetValue(projectGuid, out project))
                    {
                        unparsedLines.Add(line);
                    }
                    else
                    {
                        ConfigGroup group;
                        if (!configurations.TryGetValue(configName, out group))
                        {
                            group = new ConfigGroup { ConfigName = configName };
                            configurations[configName] = group;
                        }

                        ConfigPlatform platform;
                        if (!group.TryGetValue(platformName, out platform))
                        {
                            platform = new ConfigPlatform { ConfigGroup = group, PlatformName = platformName };
                            group[platformName] = platform;
                        }

                        ProjectConfigEntry entry = new ProjectConfigEntry
                        {
                            Project = project,
                            Platform = platform,
                            SolutionPlatform = solutionPlatform,
                            SolutionConfig = solutionConfig,
                            ProjectPlatform = entryKey,
                            Prefix = match.Groups[1].ToString(),
                            Suffix = match.Groups[8].ToString()
                        };

                        ProjectBuildEntry buildEntry;
                        if (!platform.TryGetValue(projectGuid, out buildEntry))
                        {
                            buildEntry = new ProjectBuildEntry { SolutionProject = project, ConfigPlatform = platform };
                            platform[projectGuid] = buildEntry;
                        }
                        // A second line with the same entry key for the same project and platform
                        // overwrites the first, so Save emits only the last one.
                        buildEntry.entries[entry.ProjectPlatform] = entry;
                    }
                }
            }
            else if (inSolutionConfig)
            {
                // Body lines that don't match are not stored, so Save does not write them back.
                match = globalLineRegex.Match(line);
                if (match.Success)
                    globalSectionLines.Add(new GlobalSectionLine(match.Groups[1].Value, match.Groups[2].Value.Trim(), match.Groups[3].Value.Trim(), match.Groups[4].Value));
            }
        }

        // Save needs both project-section indexes, so a solution without that section is rejected
        // here.
        if (projectConfigEnd == -1 || projectConfigStart == -1)
            throw new Exception("Cannot find ProjectConfigurationPlatforms section inside the SLN file.");
    }

    public SolutionProject FindProjectByGuid(Guid guid)
    {
        if (projectsByGuid.ContainsKey(guid))
            return projectsByGuid[guid];
        return null;
    }

    /// <summary>
    /// Suffix match: leading dots and backslashes are stripped from the stored path, then path must
    /// end with the rest. For example, stored "..\lib\a.vcxproj" becomes "lib\a.vcxproj" and
    /// matches "C:\src\lib\a.vcxproj". The comparison is case-sensitive, and the first project in
    /// file order wins.
    /// </summary>
    public SolutionProject FindProjectByPath(string path)
    {
        if (string.IsNullOrEmpty(path))
            return null;
        foreach (SolutionProject project in projects)
        {
            string relativePath = project.Path;
            if (relativePath != null)
                relativePath = relativePath.TrimStart(new char[] { '.', '\\' });
            if (path.EndsWith(relativePath))
                return project;
        }
        return null;
    }

    public void Save()
    {
        List<string> result = new List<string>();
        // Copies up to and including the SolutionConfigurationPlatforms header. With no such
        // section the index is -1, nothing is copied here, and the next loop starts at 0.
        for (int i = 0; i <= solutionConfigStart; i++)
            result.Add(Lines[i]);
        foreach (GlobalSectionLine line in globalSectionLines)
            result.Add(line.Text);
        // Resumes at that section's EndGlobalSection line and runs through the
        // ProjectConfigurationPlatforms header.
        for (int i = Math.Max(solutionConfigEnd, 0); i <= projectConfigStart; i++)
            result.Add(Lines[i]);
        // Entries are written in the nesting order of the dictionaries (group, platform, project,
        // key), not necessarily in the original line order.
        foreach (ConfigGroup group in configurations.Values)
        {
            foreach (ConfigPlatform platform in group.Values)
            {
                foreach (ProjectBuildEntry buildEntry in platform.Values)
                {
                    foreach (ProjectConfigEntry entry in buildEntry.entries.Values)
                        result.Add(entry.Line);
                }
            }
        }
        foreach (string unparsedLine in unparsedLines)
            result.Add(unparsedLine);
        // Starts at the project section's EndGlobalSection line.
        for (int i = projectConfigEnd; i < Lines.Length; i++)
            result.Add(Lines[i]);
        File.WriteAllLines(solutionPath, result.ToArray());
    }

    /// <summary>
    /// First tries an exact case-insensitive match on the stored relative path. It then falls back
    /// to file names alone, so "sub\App.vcxproj" finds a project stored as "..\other\app.vcxproj".
    /// </summary>
    public SolutionProject FindProjectByName(string name)
    {
        foreach (SolutionProject project in projects)
        {
            if (string.Compare(project.Path, name, true) == 0)
                return project;
        }

        string fileName = Path.GetFileName(name);
        foreach (SolutionProject project in projects)
        {
            if (string.Compare(Path.GetFileName(project.Path), fileName, true) == 0)
                return project;
        }
        return null;
    }

    /// <summary>
    /// One ProjectConfigurationPlatforms line. Prefix and Suffix keep the text before the GUID and
    /// after the last value, so Line can reproduce a parsed line.
    /// </summary>
    public class ProjectConfigEntry
    {
        public SolutionProject Project;
        public ConfigPlatform Platform;
        public string SolutionPlatform;
        public string SolutionConfig;
        public string ProjectPlatform;
        public string Prefix;
        public string Suffix;

        public ProjectConfigEntry()
        {
        }

        /// <summary>
        /// Creates an entry whose right-hand side copies the platform's two names. Suffix stays
        /// null, which formats as empty text.
        /// </summary>
        public ProjectConfigEntry(SolutionProject project, ConfigPlatform platform, string projectPlatform)
        {
            Project = project;
            Platform = platform;
            SolutionPlatform = platform.PlatformName;
            SolutionConfig = platform.ConfigGroup.ConfigName;
            ProjectPlatform = projectPlatform;
            Prefix = "\t\t";
        }

        public string Line
        {
            get
            {
                // Prints the GUID upper-cased and in braces. Example: prefix "\t\t", PlatformName
                // "Debug", ConfigName "Win32", key "ActiveCfg" gives
                // "\t\t{GUID}.Debug|Win32.ActiveCfg = Debug|Win32".
                return Prefix + "{" + Project.ProjectGuid.ToString().ToUpper() + "}" + string.Format(".{0}|{1}.{2} = {3}|{4}{5}", new object[] { Platform.PlatformName, Platform.ConfigGroup.ConfigName, ProjectPlatform, SolutionPlatform, SolutionConfig, Suffix });
            }
        }

        public override string ToString()
        {
            return string.Format("{0}|{1} => {2}|{3}", new object[] { Platform.PlatformName, Platform.ConfigGroup.ConfigName, SolutionPlatform, SolutionConfig });
        }
    }

    public class GlobalSectionLine
    {
        public readonly string Indent;
        public readonly string Trailing;
        public readonly string Key;
        public readonly string Value;

        public GlobalSectionLine(string indent, string key, string value, string trailing)
        {
            Indent = indent;
            Key = key.Trim();
            Value = value.Trim();
            Trailing = trailing;
        }

        /// <summary>
        /// Synthetic line whose key and value are both text: "Release|x64" gives "\t\tRelease|x64 =
        /// Release|x64". Trailing stays null, which adds nothing.
        /// </summary>
        public GlobalSectionLine(string text)
        {
            Indent = "\t\t";
            Key = Value = text;
        }

        public string Text
        {
            get { return Indent + Key + " = " + Value + Trailing; }
        }

        public override string ToString()
        {
            return Text;
        }
    }

    /// <summary>
    /// Builds under one platform key, keyed by project GUID. The back-reference to the group lets
    /// entries print both names.
    /// </summary>
    public class ConfigPlatform : Dictionary<Guid, ProjectBuildEntry>
    {
        public string PlatformName;
        public ConfigGroup ConfigGroup;

        public override string ToString()
        {
            return PlatformName + "|" + ConfigGroup.ConfigName;
        }
    }

    public class ConfigGroup : Dictionary<string, ConfigPlatform>
    {
        public string ConfigName;

        public override string ToString()
        {
            return ConfigName;
        }
    }

    public class SolutionProject
    {
        public string Name;
        public string Path;
        public Guid ProjectGuid;
        public Guid TypeGuid;
        public List<Guid> Dependencies = new List<Guid>();

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// All config lines for one project under one ConfigPlatform, keyed by entry key.
    /// </summary>
    public class ProjectBuildEntry
    {
        public ConfigPlatform ConfigPlatform;
        public SolutionProject SolutionProject;
        public Dictionary<string, ProjectConfigEntry> entries = new Dictionary<string, ProjectConfigEntry>();

        /// <summary>
        /// Adds or replaces the ActiveCfg and Build.0 entries. configuration fills the first value
        /// after '=' and the group's ConfigName the second, the positions groups 6 and 7 fill when
        /// parsing.
        /// </summary>
        public void AddBuildEntries(string configuration)
        {
            AddEntry("ActiveCfg", configuration);
            AddEntry("Build.0", configuration);
        }

        private void AddEntry(string key, string configuration)
        {
            entries[key] = new ProjectConfigEntry
            {
                Project = SolutionProject,
                Platform = ConfigPlatform,
                SolutionPlatform = configuration,
                SolutionConfig = ConfigPlatform.ConfigGroup.ConfigName,
                ProjectPlatform = key,
                Prefix = "\t\t",
                Suffix = ""
            };
        }
    }
}

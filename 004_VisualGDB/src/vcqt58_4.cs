/*
 * Works out which project, solution, configuration, platform and settings file a command-line
 * build uses, and reads build facts out of Visual C++ project files. ResolveProject picks the
 * project by the path's extension. Failing that, it infers project, solution and configuration
 * from a "name-config" file name through ProjectUtils, then checks that files exist and fills
 * defaults before locating the settings file. ProjectUtils reads .vcxproj and .vcproj XML with
 * XPath for output paths, referenced projects and file lists, and uses SolutionFile for solution
 * dependencies. Most helpers catch every exception and return null or partial results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;

internal class CommandLineProjectResolver
{
    /// <summary>
    /// Fills missing fields of settings in place and returns them together with the chosen project
    /// and settings file. Problems with missing files are only printed as warnings.
    /// </summary>
    public static ProjectBuilder.ProjectLaunchInfo ResolveProject(string path, ProjectBuilder.BuildSettings settings)
    {
        bool isVcProject = false;
        bool verbose = Diagnostics4.VerboseLogging;
        string projectFile;
        // Extension tests ignore case; a null culture means the current culture.
        if (path.EndsWith(".vcproj", true, null) || path.EndsWith(".vcxproj", true, null))
        {
            projectFile = path;
            isVcProject = true;
        }
        else if (path.EndsWith(".vgdbcmake", true, null))
        {
            projectFile = path;
        }
        else if (path.EndsWith(".vgdbproj", true, null))
        {
            projectFile = path;
            // Because Platform is set here, the later "Win32" default never applies to a
            // .vgdbproj.
            if (settings.Platform == null)
                settings.Platform = "VisualGDB";
        }
        else
        {
            Console.WriteLine("VisualGDB: Warning: Project/solution/configuration not specified in command line. Your Makefiles will not be auto-updated. Please go to VisualGDBProject Properties and click 'repair command lines'.");
            // Any other path is treated as a settings file named like "MyProj-Debug.vgdbsettings".
            // Project, solution and configuration are inferred from it, and settings.SolutionPath
            // and Configuration are overwritten, with null if nothing is found.
            ProjectUtils.FindProjectAndSolution(path, out projectFile, out settings.SolutionPath, out settings.Configuration);
        }

        // A missing file is reported and dropped, so later steps see null instead of a bad path.
        if (!string.IsNullOrEmpty(projectFile) && !File.Exists(projectFile))
        {
            Console.WriteLine("VisualGDB: Warning: The project file {0} does not exist!", projectFile);
            projectFile = null;
        }
        else if (verbose)
        {
            Console.WriteLine("VisualGDB: using project file {0}", projectFile);
        }

        if (!string.IsNullOrEmpty(settings.SolutionPath) && !File.Exists(settings.SolutionPath))
        {
            Console.WriteLine("VisualGDB: Warning: The solution file {0} does not exist! Please reload your solution.", settings.SolutionPath ?? "");
            settings.SolutionPath = null;
        }
        else if (verbose)
        {
            Console.WriteLine("VisualGDB: using solution file {0}", settings.SolutionPath);
        }

        if (string.IsNullOrEmpty(settings.Configuration))
        {
            Console.WriteLine("VisualGDB: Warning: No configuration specified, defaulting to 'Debug'. Use '/config:<name>' to override.");
            settings.Configuration = "Debug";
        }
        else if (verbose)
        {
            Console.WriteLine("VisualGDB: using configuration {0}", settings.Configuration);
        }

        if (string.IsNullOrEmpty(settings.Platform))
        {
            Console.WriteLine("VisualGDB: Warning: No platform specified, defaulting to 'Win32'.");
            settings.Platform = "Win32";
        }

        string settingsFile;
        // For Visual C++ projects the settings file comes from the project's output for this
        // configuration and platform. Otherwise the command-line path itself is the settings file,
        // including the inferred "name-config" case.
        if (isVcProject)
        {
            string projectDir = Path.GetDirectoryName(projectFile) + Path.DirectorySeparatorChar.ToString();
            settingsFile = ProjectUtils.GetSettingsFilePath(projectFile, settings.Configuration, settings.Platform);
            settingsFile = ProjectFileResolver.ResolveSettingsFile(settingsFile, projectDir, settings.Configuration, settings.Platform);
        }
        else
        {
            settingsFile = path;
        }

        return new ProjectBuilder.ProjectLaunchInfo { ProjectFile = projectFile, SettingsFile = settingsFile, BuildSettings = settings };
    }
}

internal class ProjectUtils
{
    /// <summary>
    /// Splits at the last '-' of the name without extension: "C:\w\My-App-Release.vgdbsettings"
    /// yields "My-App" and "Release". With no dash, or if a path call throws, both stay null.
    /// </summary>
    private static void SplitFileName(string path, out string projectName, out string configuration)
    {
        projectName = null;
        configuration = null;
        if (string.IsNullOrEmpty(path))
            return;
        try
        {
            string name = Path.GetFileNameWithoutExtension(path);
            int index = name.LastIndexOf('-');
            if (index < 0)
                return;
            projectName = name.Substring(0, index);
            configuration = name.Substring(index + 1);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Searches the path's own directory for the first *.vc*proj whose file name contains the
    /// project name. This is a substring test, so "App" also matches "MyApp.vcxproj". The solution
    /// is the first *.sln in the parent directory. An exception stops the search and keeps what was
    /// found so far.
    /// </summary>
    public static void FindProjectAndSolution(string path, out string projectFile, out string solutionFile, out string configuration)
    {
        projectFile = null;
        solutionFile = null;
        configuration = null;
        if (string.IsNullOrEmpty(path))
            return;

        string projectName;
        SplitFileName(path, out projectName, out configuration);
        if (string.IsNullOrEmpty(projectName))
            return;

        try
        {
            string directory = Path.GetDirectoryName(path);
            string[] files = Directory.GetFiles(directory, "*.vc*proj");
            foreach (string file in files)
            {
                if (Path.GetFileName(file).Contains(projectName))
                {
                    projectFile = file;
                    break;
                }
            }

            files = Directory.GetFiles(Path.GetDirectoryName(directory), "*.sln");
            if (files.Length != 0)
                solutionFile = files[0];
        }
        catch
        {
        }
    }

    /// <summary>
    /// Resolves each listed path against the project's directory and returns the full paths that
    /// don't exist. On an exception it returns the paths collected before it.
    /// </summary>
    public static List<string> GetMissingFiles(string projectFile, List<string> files)
    {
        if (projectFile == null || files == null || files.Count == 0)
            return new List<string>();

        List<string> missingFiles = new List<string>();
        try
        {
            string directory = Path.GetDirectoryName(projectFile);
            foreach (string file in files)
            {
                string fullPath = Path.Combine(directory, file);
                if (!File.Exists(fullPath))
                    missingFiles.Add(fullPath);
            }
        }
        catch
        {
        }
        return missingFiles;
    }

    /// <summary>
    /// Uses the NMake output (vcxproj) or the tool Output (vcproj). If that isn't a .vgdbsettings
    /// path, it falls back to
    /// "&lt;dir&gt;&lt;sep&gt;&lt;name&gt;-&lt;configuration&gt;.vgdbsettings" when that file
    /// exists: "C:\p\App.vcxproj" with "Debug" tries "C:\p\App-Debug.vgdbsettings". Failing both,
    /// the output found is returned anyway, or null.
    /// </summary>
    public static string GetSettingsFilePath(string projectFile, string configuration, string platform)
    {
        if (string.IsNullOrEmpty(projectFile) || !File.Exists(projectFile))
            return null;

        string result = null;
        if (projectFile.EndsWith("vcxproj", true, null))
            result = GetVcxprojOutput(projectFile, configuration, platform);
        else if (projectFile.EndsWith("vcproj", true, null))
            result = GetVcprojOutput(projectFile, configuration, platform);

        if (result == null || !result.EndsWith(".vgdbsettings", StringComparison.InvariantCultureIgnoreCase))
        {
            try
            {
                string directory = Path.GetDirectoryName(projectFile);
                string name = Path.GetFileNameWithoutExtension(projectFile);
                string candidate = string.Concat(new string[]
                {
                    directory,
                    Path.DirectorySeparatorChar.ToString(),
                    name,
                    "-",
                    configuration,
                    ".vgdbsettings"
                });
                if (File.Exists(candidate))
                    result = candidate;
            }
            catch
            {
            }
        }
        return result;
    }

    private static string GetVcxprojOutput(string projectFile, string configuration, string platform)
    {
        try
        {
            XmlDocument doc = new XmlDocument();
            // A null resolver keeps the loader from fetching external DTDs or entities.
            doc.XmlResolver = null;
            doc.Load(projectFile);
            XmlNamespaceManager nsManager = new XmlNamespaceManager(doc.NameTable);
            nsManager.AddNamespace("prj", "http://schemas.microsoft.com/developer/msbuild/2003");
            // The PropertyGroup is matched by its exact Condition text, e.g.
            // "'$(Configuration)|$(Platform)'=='Debug|Win32'". Other spacing or quoting finds
            // nothing, giving null.
            string output = doc.DocumentElement.SelectSingleNode(string.Format("descendant::prj:PropertyGroup[@Condition=\"'$(Configuration)|$(Platform)'=='{0}|{1}'\"]/prj:NMakeOutput", configuration, platform), nsManager)?.InnerText;
            // Only these four macros are expanded; any other $(...) stays in the returned text.
            // $(ProjectDir) gets a trailing backslash.
            if (output?.Contains("$") == true)
            {
                output = output.Replace("$(Configuration)", configuration);
                output = output.Replace("$(Platform)", platform);
                output = output.Replace("$(ProjectName)", Path.GetFileNameWithoutExtension(projectFile));
                output = output.Replace("$(ProjectDir)", Path.GetDirectoryName(projectFile) + "\\");
            }
            return output;
        }
        catch
        {
        }
        return null;
    }

    private static string GetVcprojOutput(string projectFile, string configuration, string platform)
    {
        try
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(projectFile);
            // .vcproj XML has no namespace. Only the first Tool under the matching Configuration
            // is read, so an Output on a later Tool is not seen.
            XmlNode tool = doc.DocumentElement.SelectSingleNode(string.Format("descendant::Configuration[@Name='{0}|{1}']/Tool", configuration, platform));
            if (tool == null || tool.Attributes["Output"] == null)
                return null;

            string output = tool.Attributes["Output"].Value;
            if (output?.Contains("$") == true)
            {
                output = output.Replace("$(Configuration)", configuration);
                output = output.Replace("$(Platform)", platform);
                output = output.Replace("$(ProjectName)", Path.GetFileNameWithoutExtension(projectFile));
                output = output.Replace("$(ProjectDir)", Path.GetDirectoryName(projectFile) + "\\");
            }
            return output;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Union of two sources, kept as full paths and deduplicated case-insensitively. One source is
    /// this project's dependencies in the solution, resolved against the solution directory. The
    /// other is ProjectReference items in a .vcxproj, resolved against the project directory. Each
    /// source has its own try block, so a failure in one keeps the other's results.
    /// </summary>
    public static List<string> GetReferencedProjects(string solutionFile, string projectFile)
    {
        Dictionary<string, bool> result = new Dictionary<string, bool>(StringComparer.InvariantCultureIgnoreCase);
        try
        {
            if (!string.IsNullOrEmpty(solutionFile) && File.Exists(solutionFile))
            {
                SolutionFile solution = new SolutionFile(solutionFile);
                string solutionDir = Path.GetDirectoryName(solutionFile);
                // The project is found by the suffix of its stored relative path, so projectFile
                // has to be a path at least that long.
                SolutionFile.SolutionProject project = solution.FindProjectByPath(projectFile);
                if (project != null)
                {
                    foreach (Guid dependency in project.Dependencies)
                    {
                        SolutionFile.SolutionProject dependencyProject = solution.FindProjectByGuid(dependency);
                        if (dependencyProject != null)
                            result[Path.GetFullPath(Path.Combine(solutionDir, dependencyProject.Path))] = true;
                    }
                }
            }
        }
        catch
        {
        }

        try
        {
            if (projectFile != null && Path.GetExtension(projectFile).ToLower() == ".vcxproj")
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(projectFile);
                XmlNamespaceManager nsManager = new XmlNamespaceManager(doc.NameTable);
                nsManager.AddNamespace("prj", "http://schemas.microsoft.com/developer/msbuild/2003");
                // Only ProjectReference elements inside ItemGroup children of the root are read.
                foreach (object node in doc.DocumentElement.SelectNodes("prj:ItemGroup/prj:ProjectReference", nsManager))
                {
                    string include = ((XmlElement)node).GetAttribute("Include");
                    if (include != null)
                        result[Path.GetFullPath(Path.Combine(Path.GetDirectoryName(projectFile), include))] = true;
                }
            }
        }
        catch
        {
        }

        return new List<string>(result.Keys);
    }

    /// <summary>
    /// Chooses the parser by extension, ignoring case. A missing file throws ArgumentException; any
    /// other extension throws Exception.
    /// </summary>
    public static ParsedMakefile OpenProject(string projectFile, string configuration, string platform)
    {
        if (string.IsNullOrEmpty(projectFile) || !File.Exists(projectFile))
            throw new ArgumentException("Invalid project file: " + projectFile);
        if (projectFile.EndsWith("vcxproj", true, null))
            return new VcxProject(projectFile, configuration, platform);
        if (projectFile.EndsWith("vcproj", true, null))
            return new LegacyVcProject(projectFile, configuration, platform);
        throw new Exception("Unknown project file extension: " + projectFile);
    }
}

internal class LegacyVcProject : ParsedMakefile
{
    public LegacyVcProject(string projectFile, string configuration, string platform)
        : base(projectFile, configuration, platform)
    {
    }

    /// <summary>
    /// Every File element with a RelativePath goes into files, including excluded ones. It is also
    /// added to excludedFiles when its FileConfiguration for the current "Configuration|Platform"
    /// has ExcludedFromBuild exactly "true". Without both a configuration and a platform, no
    /// exclusions are checked.
    /// </summary>
    protected override void CollectFiles(List<string> files, List<string> excludedFiles)
    {
        foreach (XmlNode fileNode in Document.SelectNodes("descendant::File"))
        {
            if (!string.IsNullOrEmpty(Configuration) && !string.IsNullOrEmpty(Platform))
            {
                XmlNode fileConfig = fileNode.SelectSingleNode(string.Format("FileConfiguration[@Name='{0}|{1}']", Configuration, Platform));
                if (fileConfig != null && fileConfig.Attributes["ExcludedFromBuild"] != null && fileConfig.Attributes["ExcludedFromBuild"].Value == "true" && fileNode.Attributes["RelativePath"] != null)
                    excludedFiles.Add(fileNode.Attributes["RelativePath"].Value);
            }

            if (fileNode.Attributes["RelativePath"] != null)
                files.Add(fileNode.Attributes["RelativePath"].Value);
        }
    }
}

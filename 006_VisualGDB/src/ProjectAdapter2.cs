/*
 * Wraps a Visual C++ project from the IDE's project engine behind the plugin IVCProject interface,
 * so callers can list and add build configurations, enumerate and change files and folders, and
 * add project references. Configurations of unknown type are wrapped as make configurations and
 * all others as MSBuild configurations. Each add method calls the engine's AddConfiguration and
 * then scans the configuration collection for entries whose ConfigurationName matches. The nested
 * PseudoFolder presents the project root as a folder and works on the same wrapped project through
 * its enclosing adapter. Referenced projects come from the solution's build dependencies, matched
 * by the project file path given to the constructor.
 */
using EnvDTE;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.VisualStudio.VCProjectEngine;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using VisualGDB.Interfaces.Plugins;

internal class ProjectAdapter2 : VisualGDB.Interfaces.Plugins.IVCProject
{
    Microsoft.VisualStudio.VCProjectEngine.VCProject vcProject;
    EnvDTE.Solution enclosingSolution;
    /// <summary>
    /// Project file path compared with each build dependency's project file name in
    /// ReferencedProjectFullPaths; it is kept apart from FullPath, which reads the engine's own
    /// ProjectFile.
    /// </summary>
    string path;
    public ProjectAdapter2(EnvDTE.Solution solution, Microsoft.VisualStudio.VCProjectEngine.VCProject obj, string projectFile)
    {
        enclosingSolution = solution;
        vcProject = obj;
        path = projectFile;
    }
    // Name of the project, can be used for matching it with interface object of the solution.
    public string Name { get { return vcProject.Name; } }
    public string FullPath { get { return vcProject.ProjectFile; } }
    // Array of IVCConfiguration objects for this project.
    public VisualGDB.Interfaces.Plugins.IVCConfiguration[] Configurations
    {
        get
        {
            List<IVCConfiguration> result = new List<IVCConfiguration>();
            // A configuration that throws ObjectDisposedException while being read is skipped, so
            // the array can be shorter than the engine's collection.
            foreach (Microsoft.VisualStudio.VCProjectEngine.VCConfiguration cfg in (IVCCollection)vcProject.Configurations)
            {
                try
                {
                    // typeUnknown is the type AddMakeConfiguration gives to make-based
                    // configurations, so this check routes them back to MakeConfiguration
                    // wrappers.
                    if (cfg.ConfigurationType == ConfigurationTypes.typeUnknown)
                        result.Add(new MakeConfiguration(cfg));
                    else
                        result.Add(new MSBuildConfiguration(cfg));
                }
                catch (ObjectDisposedException)
                {
                }
            }
            return result.ToArray();
        }
    }
    public VisualGDB.Interfaces.Plugins.IMakeConfiguration AddMakeConfiguration(VisualGDB.Interfaces.Plugins.IMakeConfiguration template, string name)
    {

        using (ProgressScope log = Diagnostics2.ProgressLogs.k())
        {
            log?.a("Adding configuration " + name + "...");

            // Add the configuration to the project
            vcProject.AddConfiguration(name);

            log?.a("Searching for matching configuration objects...");

            // Find the added configuration
            List<Microsoft.VisualStudio.VCProjectEngine.VCConfiguration> mostMatchingConfig = new List<Microsoft.VisualStudio.VCProjectEngine.VCConfiguration>();

            // Matching uses ConfigurationName, which has no platform suffix, so several entries
            // (e.g. "Release|Win32" and "Release|x64") can match; each is converted, but only the
            // first is returned.
            foreach (Microsoft.VisualStudio.VCProjectEngine.VCConfiguration cfg in (IVCCollection)vcProject.Configurations)
            {
                // Any exception while converting one configuration is swallowed, and that
                // configuration is left out of the list.
                try
                {
                    if (cfg.ConfigurationName == name)
                    {
                        log?.a($"Found {cfg.Name}, type={cfg.ConfigurationType}...");

                        cfg.ConfigurationType = ConfigurationTypes.typeApplication;

                        VCNMakeTool nmakeSettings;
                        // A failure while setting the toolset is swallowed, so the configuration
                        // still gets its type change and is still collected.
                        try
                        {
                            IVCRulePropertyStorage propertyGroup = cfg.Rules.Item("ConfigurationGeneral") as IVCRulePropertyStorage;
                            if (propertyGroup != null)
                            {
                                // The toolset is the IDE's default toolset, or, when that is not
                                // defined, built from the IDE version with its dots removed, e.g.
                                // "14.0" becomes "140", giving "v140".
                                string toolsetVersion = enclosingSolution.DTE.Version.Replace(".", "");
                                string toolset = cfg.Evaluate("$(DefaultPlatformToolset)");
                                propertyGroup.SetPropertyValue("PlatformToolset", string.IsNullOrEmpty(toolset) ? $"v{toolsetVersion}" : toolset);
                            }
                        }
                        catch
                        {
                        }

                        cfg.ConfigurationType = ConfigurationTypes.typeUnknown;

                        log?.a("Set type to 'NMake'");

                        // The NMake tool lookup only feeds the progress message; a missing tool
                        // does not stop the configuration from being returned.
                        nmakeSettings = ((IVCCollection)cfg.Tools).Item("VCNMakeTool");

                        // Check that the NMake is set
                        log?.a("NMake tool " + ((nmakeSettings != null) ? "found" : "NOT FOUND"));

                        mostMatchingConfig.Add(cfg);
                    }
                }
                catch
                {
                }
            }

            log?.a($"Found {mostMatchingConfig.Count} matching configurations.");

            // The template is applied only to the first matching configuration; null is returned
            // when no configuration had the requested name.
            if (mostMatchingConfig.Count > 0)
                return new MakeConfiguration(mostMatchingConfig[0], template);
            return null;
        }
    }
    public VisualGDB.Interfaces.Plugins.IMSBuildConfiguration AddMSBuildConfiguration(string name)
    {
        // Unlike AddMakeConfiguration, there is no exception handling here, and only the first
        // configuration with the name has its type set to application; any others keep their type.
        vcProject.AddConfiguration(name);
        foreach (Microsoft.VisualStudio.VCProjectEngine.VCConfiguration cfg in (IVCCollection)vcProject.Configurations)
            if (cfg.ConfigurationName == name)
            {
                cfg.ConfigurationType = ConfigurationTypes.typeApplication;
                return new MSBuildConfiguration(cfg);
            }
        return null;
    }
    public VisualGDB.Interfaces.Plugins.IMSBuildConfiguration[] AddNewPlatformAndEnsureConfigurations(string platform, params string[] configurations)
    {
        vcProject.AddPlatform(platform);
        // result[i] belongs to configurations[i]; a slot stays null when no configuration of that
        // name exists on the platform.
        VisualGDB.Interfaces.Plugins.IMSBuildConfiguration[] result = new VisualGDB.Interfaces.Plugins.IMSBuildConfiguration[configurations.Length];
        foreach (string name in configurations)
            vcProject.AddConfiguration(name);

        foreach (Microsoft.VisualStudio.VCProjectEngine.VCConfiguration cfg in (IVCCollection)vcProject.Configurations)
            if (cfg.Name.EndsWith("|" + platform))
            {
                string cfgName = cfg.ConfigurationName;
                for (int i = 0; i < configurations.Length; i++)
                    if (cfgName == configurations[i])
                    {
                        result[i] = new MSBuildConfiguration(cfg);
                        // The break fills only the first equal index, so if a name appears twice
                        // in configurations, the later slot stays null.
                        break;
                    }
            }

        return result;
    }
    public VisualGDB.Interfaces.Plugins.IProjectFile[] AllFileObjects
    {
        get
        {
            List<VisualGDB.Interfaces.Plugins.IProjectFile> result = new List<VisualGDB.Interfaces.Plugins.IProjectFile>();
            foreach (Microsoft.VisualStudio.VCProjectEngine.VCFile file in (IVCCollection)vcProject.Files)
                result.Add(new VcProjectFile(file));
            return result.ToArray();
        }

    }
    public string[] ReferencedProjectFullPaths
    {
        get
        {
            List<string> result = new List<string>();
            // The project is found by exact, case-sensitive comparison of its file name with the
            // path given to the constructor; projects required by it are collected.
            foreach (EnvDTE.BuildDependency dependency in enclosingSolution.SolutionBuild.BuildDependencies)
                if (dependency.Project != null && dependency.Project.FileName == path)
                    foreach (EnvDTE.Project project in (object[])dependency.RequiredProjects)
                        result.Add(project.FileName);
            return result.ToArray();
        }
    }
    // Returns the EnvDTE.Project object of this project
    public object Object { get { return (EnvDTE.Project)vcProject.Object; } }
    public VisualGDB.Interfaces.Plugins.IProjectFolder GetProjectFolder(EnvDTE.ProjectItem folderItem)
    {
        if (folderItem == null)
            return null;

        // A null item or an item whose object is not a filter gives null instead of a folder.
        if (!(folderItem.Object is Microsoft.VisualStudio.VCProjectEngine.VCFilter vcFolder))
            return null;

        return new VcProjectFolder(vcFolder, false);
    }
    public void AddReference(EnvDTE.Project project)
    {
        Microsoft.VisualStudio.VCProjectEngine.VCReferences references = vcProject.VCReferences as Microsoft.VisualStudio.VCProjectEngine.VCReferences;
        Microsoft.VisualStudio.VCProjectEngine.VCProjectReference reference = references.AddProjectReference(project);
    }
    public VisualGDB.Interfaces.Plugins.IProjectFile TryGetFileByName(string name)
    {
        Microsoft.VisualStudio.VCProjectEngine.VCFile file = ((IVCCollection)vcProject.Files).Item(name) as Microsoft.VisualStudio.VCProjectEngine.VCFile;
        if (file == null)
            return null;
        return new VcProjectFile(file);
    }

    /// <summary>
    /// A new PseudoFolder is created on each access; it holds only the adapter, so separate
    /// instances see the same project.
    /// </summary>
    public VisualGDB.Interfaces.Plugins.IProjectFolder RootPseudofolder { get { return new PseudoFolder(this); } }
    // Adds a reference to another project.
    public void AddProjectReference(VisualGDB.Interfaces.Plugins.IVCProject project)
    {
        // This goes through the engine's AddProjectReference with the other project's Object,
        // while AddReference uses the VCReferences collection.
        vcProject.AddProjectReference(project.Object);
    }

    private class PseudoFolder : VisualGDB.Interfaces.Plugins.IProjectFolder
    {

        ProjectAdapter2 enclosingProject;
        public PseudoFolder(ProjectAdapter2 project)
        {
            enclosingProject = project;
        }
        public VisualGDB.Interfaces.Plugins.IProjectFolder[] Subfolders
        {
            get
            {
                List<VisualGDB.Interfaces.Plugins.IProjectFolder> result = new List<VisualGDB.Interfaces.Plugins.IProjectFolder>();
                // The project's Items collection is split by type: filters become subfolders here
                // and files are returned by Files.
                foreach (object o in (IVCCollection)enclosingProject.vcProject.Items)
                    if (o is VCFilter)
                        result.Add(new VcProjectFolder((VCFilter)o, false));
                return result.ToArray();
            }
        }
        public VisualGDB.Interfaces.Plugins.IProjectFile[] Files
        {
            get
            {
                List<VisualGDB.Interfaces.Plugins.IProjectFile> result = new List<VisualGDB.Interfaces.Plugins.IProjectFile>();
                foreach (object o in (IVCCollection)enclosingProject.vcProject.Items)
                    if (o is VCFile)
                        result.Add(new VcProjectFile((VCFile)o));
                return result.ToArray();
            }
        }
        public VisualGDB.Interfaces.Plugins.IProjectFile GetOrAddFile(string path)
        {
            try
            {
                // The lookup uses the file name, and a match is returned only when its full path
                // is the requested path.
                Microsoft.VisualStudio.VCProjectEngine.VCFile f = ((IVCCollection)enclosingProject.vcProject.Files).Item(Path.GetFileName(path)) as Microsoft.VisualStudio.VCProjectEngine.VCFile;
                // For path "src\main.c" the lookup key is "main.c", and the match must have the
                // full path of "src\main.c" combined with the project directory, compared ignoring
                // case, so a same-named file in another folder does not count.
                if (f != null && string.Equals(f.FullPath, Path.GetFullPath(Path.Combine(enclosingProject.vcProject.ProjectDirectory, path)), StringComparison.OrdinalIgnoreCase))
                    return new VcProjectFile(f);
            }
            catch
            {
            }

            // AddFile is reached only when no file with that path was found.
            return new VcProjectFile((Microsoft.VisualStudio.VCProjectEngine.VCFile)enclosingProject.vcProject.AddFile(path));
        }
        /// <summary>
        /// Every file whose RelativePath equals path under invariant-culture, case-insensitive
        /// comparison is removed; the return value tells whether any was found.
        /// </summary>
        public bool RemoveFilesByPath(string path)
        {
            // Files are collected first and removed in a second loop so the Files collection is
            // not changed while it is being enumerated.
            List<Microsoft.VisualStudio.VCProjectEngine.VCFile> toRemove = new List<Microsoft.VisualStudio.VCProjectEngine.VCFile>();

            foreach (Microsoft.VisualStudio.VCProjectEngine.VCFile f in (IVCCollection)enclosingProject.vcProject.Files)
                if (StringComparer.InvariantCultureIgnoreCase.Compare(f.RelativePath, path) == 0)
                    toRemove.Add(f);

            foreach (Microsoft.VisualStudio.VCProjectEngine.VCFile f in toRemove)
                enclosingProject.vcProject.RemoveFile(f);

            return toRemove.Count > 0;
        }
        public string Name { get { return enclosingProject.vcProject.Name; } }
        public void RemoveAllFiles()
        {
            // Same two-pass removal as RemoveFilesByPath, without the path filter.
            List<Microsoft.VisualStudio.VCProjectEngine.VCFile> toRemove = new List<Microsoft.VisualStudio.VCProjectEngine.VCFile>();
            foreach (Microsoft.VisualStudio.VCProjectEngine.VCFile file in (IVCCollection)enclosingProject.vcProject.Files)
                toRemove.Add(file);

            foreach (Microsoft.VisualStudio.VCProjectEngine.VCFile file in toRemove)
                enclosingProject.vcProject.RemoveFile(file);
        }
        /// <summary>
        /// Nothing to do here: every other member changes the project object immediately.
        /// </summary>
        public void Flush()
        {
        }
        public void RemoveFilter(string name)
        {
            // Only the first filter whose name equals name, case-sensitively, is removed; the
            // break also ends the loop over the collection that Remove has just changed.
            foreach (Microsoft.VisualStudio.VCProjectEngine.VCFilter f in (IVCCollection)enclosingProject.vcProject.Filters)
                if (f.Name == name)
                {
                    f.Remove();
                    break;
                }
        }
    }
}

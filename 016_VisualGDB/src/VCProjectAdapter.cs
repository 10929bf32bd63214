/*
 * Wraps a Visual C++ project from the VCProjectEngine behind the plugin IVCProject interface, so
 * callers can list and add configurations and platforms, read and edit files and filters, and
 * follow or add project references. Configurations of unknown type are wrapped as
 * MakeConfiguration and all others as MSBuildConfiguration. The nested RootFolder works on the
 * owning adapter's project field, so every call reads the project's current state. Referenced
 * projects are found in the solution's build dependencies by the project file path given to the
 * constructor.
 */
using System;
using System.Collections.Generic;
using VisualGDB.Interfaces.Plugins;
using Microsoft.VisualStudio.VCProjectEngine;
using EnvDTE;

class VCProjectAdapter : VisualGDB.Interfaces.Plugins.IVCProject
{
    /// <summary>
    /// The project file path is used only to pick this project's entries out of the solution's
    /// build dependencies.
    /// </summary>
    public VCProjectAdapter(EnvDTE.Solution solution, VCProject project, string projectFilePath)
    {
        this.solution = solution;
        this.project = project;
        this.projectFilePath = projectFilePath;
    }

    public string Name { get { return project.Name; } }
    public string FullPath { get { return project.ProjectFile; } }

    public IVCConfiguration[] Configurations
    {
        get
        {
            List<IVCConfiguration> result = new List<IVCConfiguration>();
            // A configuration that throws ObjectDisposedException while it is inspected is
            // skipped, so the array can be shorter than the collection.
            foreach (VCConfiguration configuration in (IVCCollection)project.Configurations)
            {
                try
                {
                    if (configuration.ConfigurationType == ConfigurationTypes.typeUnknown)
                        result.Add(new MakeConfiguration(configuration));
                    else
                        result.Add(new MSBuildConfiguration(configuration));
                }
                catch (ObjectDisposedException)
                {
                }
            }
            return result.ToArray();
        }
    }

    /// <summary>
    /// The new name is added to the project, which may yield one configuration per platform. Each
    /// matching configuration ends with type unknown, which the log calls NMake. The first match in
    /// collection order is wrapped together with the template, and null is returned when there is
    /// no match.
    /// </summary>
    public IMakeConfiguration AddMakeConfiguration(IMakeConfiguration template, string configurationName)
    {
        {
            Diagnostics2.DiagnosticLog logger = Diagnostics2.Log;
            if (logger != null)
                logger.Info("Adding configuration "+configurationName+"...");

            project.AddConfiguration(configurationName);
        
            if (logger != null)
                logger.Info("Searching for matching configuration objects...");

            List<VCConfiguration> matchingConfigurations = new List<VCConfiguration>();
            foreach (VCConfiguration configuration in (IVCCollection)project.Configurations)
            {
                // Any exception skips the configuration it was raised for, which may already be
                // partly changed. That configuration is left out of the matches.
                try
                {
                    if (configuration.ConfigurationName == configurationName)
                    {
                        if (logger != null)
                            logger.Info(string.Format("Found {0}, type={1}...", configuration.Name, configuration.ConfigurationType));

                        // The type is an application while the toolset is written and is set back
                        // to unknown afterwards, so the rule is never written while the type is
                        // unknown.
                        configuration.ConfigurationType = ConfigurationTypes.typeApplication;

                        try
                        {
                            Microsoft.VisualStudio.VCProjectEngine.IVCRulePropertyStorage generalRule = configuration.Rules.Item("ConfigurationGeneral") as Microsoft.VisualStudio.VCProjectEngine.IVCRulePropertyStorage;
                            if (generalRule != null)
                            {
                                // The toolset name is taken from the IDE's default toolset, or,
                                // when that is not defined, built from the DTE version with its dots removed.
                                string version = solution.DTE.Version.Replace(".", "");
                                string toolset = configuration.Evaluate("$(DefaultPlatformToolset)");
                                // For example, with no default toolset and a DTE version of
                                // "15.0", the toolset becomes "v150".
                                generalRule.SetPropertyValue("PlatformToolset", string.IsNullOrEmpty(toolset) ? "v" + version : toolset);
                            }
                        }
                        catch { }

                        configuration.ConfigurationType = ConfigurationTypes.typeUnknown;

                        if (logger != null)
                            logger.Info("Set type to 'NMake'");

                        VCNMakeTool nmakeTool = (VCNMakeTool)((IVCCollection)configuration.Tools).Item("VCNMakeTool");

                        if (logger != null)
                            logger.Info("NMake tool "+(nmakeTool != null ? "found" : "NOT FOUND"));

                        // A configuration is counted only if every step above finished without an
                        // exception.
                        matchingConfigurations.Add(configuration);
                    }
                }
                catch 
                {
                }
            }

            if (logger != null)
                logger.Info(string.Format("Found {0} matching configurations.", matchingConfigurations.Count));

            // With two platforms, such as Win32 and x64, both new configurations are changed, but
            // only the one listed first is returned.
            if (matchingConfigurations.Count > 0)
                return new MakeConfiguration(matchingConfigurations[0], template);

            return null;
        }
    }

    /// <summary>
    /// Only the first configuration with the new name is set to application type and returned.
    /// Same-named configurations on other platforms are left as they are. Exceptions are not caught
    /// here.
    /// </summary>
    public IMSBuildConfiguration AddMSBuildConfiguration(string configurationName)
    {
        project.AddConfiguration(configurationName);

        foreach (VCConfiguration configuration in (IVCCollection)project.Configurations)
        {
            if (configuration.ConfigurationName == configurationName)
            {
                configuration.ConfigurationType = ConfigurationTypes.typeApplication;
                return new MSBuildConfiguration(configuration);
            }
        }

        return null;
    }


    /// <summary>
    /// The result array is parallel to configurationNames. For example, with platform "ARM" and
    /// names {"Debug", "Release"}, "Debug|ARM" fills index 0 and "Release|ARM" fills index 1. A
    /// name with no configuration on that platform leaves a null. If a name is listed twice, only
    /// its first index is filled, because of the break.
    /// </summary>
    public IMSBuildConfiguration[] AddNewPlatformAndEnsureConfigurations(string platform, params string[] configurationNames)
    {
        project.AddPlatform(platform);
        IMSBuildConfiguration[] result = new IMSBuildConfiguration[configurationNames.Length];

        foreach (string configurationName in configurationNames)
            project.AddConfiguration(configurationName);

        foreach (VCConfiguration configuration in (IVCCollection)project.Configurations)
        {
            if (configuration.Name.EndsWith("|" + platform))
            {
                string name = configuration.ConfigurationName;
                for (int i = 0; i < configurationNames.Length; i++)
                {
                    if (name == configurationNames[i])
                    {
                        result[i] = new MSBuildConfiguration(configuration);
                        break;
                    }
                }
            }
        }

        return result;
    }
    
    /// <summary>
    /// Wraps every entry of the project's Files collection. This differs from RootFolder.Files,
    /// which returns only the files that sit directly in the project's items.
    /// </summary>
    public IProjectFile[] AllFileObjects
    {
        get
        {
            List<IProjectFile> result = new List<IProjectFile>();

            foreach (VCFile file in (IVCCollection)project.Files)
                result.Add(new VcProjectFile(file));

            return result.ToArray();
        }
    }


	/// <summary>
	/// Dependencies are matched by exact, case-sensitive comparison of the dependency project's
	/// FileName with the path given to the constructor. The full paths of that dependency's
	/// required projects are collected.
	/// </summary>
	public string[] ReferencedProjectFullPaths
	{
		get
		{
			List<string> result = new List<string>();
			foreach (BuildDependency dependency in solution.SolutionBuild.BuildDependencies)
			{
				if (dependency.Project != null && dependency.Project.FileName == projectFilePath)
				{
					foreach (Project requiredProject in (object[])dependency.RequiredProjects)
						result.Add(requiredProject.FileName);
				}
			}

			return result.ToArray();
		}
	}

	public object Object
	{
        get
        {
			// Returns the automation project that owns the VC project. AddProjectReference hands
			// this object to the engine.
			return (Project)project.Object;
        }
    }

    /// <summary>
    /// The project root, shown as a folder. Its subfolders are the top-level filters, and its files
    /// are the files that are not inside a filter.
    /// </summary>
    class RootFolder : VisualGDB.Interfaces.Plugins.IProjectFolder
    {
        public RootFolder(VCProjectAdapter owner)
        {
            this.owner = owner;
        }

        public IProjectFolder[] Subfolders
        {
            get
            {
                List<IProjectFolder> result = new List<IProjectFolder>();

                foreach (Object item in (IVCCollection)owner.project.Items)
                {
                    if (item is VCFilter)
                        result.Add(new VcProjectFolder((VCFilter)item, false));
                }

                return result.ToArray();
            }
        }
  
        public IProjectFile[] Files
        {
            get
            {
                List<IProjectFile> result = new List<IProjectFile>();

                foreach (Object item in (IVCCollection)owner.project.Items)
                {
                    if (item is VCFile)
                        result.Add(new VcProjectFile((VCFile)item));
                }

                return result.ToArray();
            }
        }
        
        /// <summary>
        /// For example, for "src\main.c" the file "main.c" is looked up. If the match lies in
        /// another directory, or if the lookup throws, "src\main.c" is added as a new file.
        /// </summary>
        public IProjectFile GetOrAddFile(string path)
        {
            try
            {
                // The lookup uses the file name, and a match is returned only when its full path
                // is the requested path.
                VCFile result = ((IVCCollection)owner.project.Files).Item(System.IO.Path.GetFileName(path)) as VCFile;
 
                if (result != null && string.Equals(result.FullPath, System.IO.Path.GetFullPath(System.IO.Path.Combine(owner.project.ProjectDirectory, path)), StringComparison.OrdinalIgnoreCase))
                    return new VcProjectFile(result);
            }
            catch 
            {
            }

            return new VcProjectFile((VCFile)owner.project.AddFile(path));
        }

        /// <summary>
        /// The files are gathered first and removed afterwards, so the Files collection is not
        /// changed while it is being enumerated. The match on the relative path ignores case. The
        /// method returns true if at least one file was removed.
        /// </summary>
        public bool RemoveFilesByPath(string relativePath)
        {
            List<VCFile> filesToRemove = new List<VCFile>();

            foreach (VCFile file in (IVCCollection)owner.project.Files)
            {
                if (System.StringComparer.InvariantCultureIgnoreCase.Compare(file.RelativePath, relativePath) == 0)
                    filesToRemove.Add(file);
            }

            foreach (VCFile file in filesToRemove)
                owner.project.RemoveFile(file);

            return filesToRemove.Count != 0;
        }

        public string Name { get { return owner.project.Name; } }

        /// <summary>
        /// The method uses the same two passes as RemoveFilesByPath. It removes every file in the
        /// Files collection but leaves the filters in place.
        /// </summary>
        public void RemoveAllFiles()
        {
            List<VCFile> filesToRemove = new List<VCFile>();
            foreach (VCFile file in (IVCCollection)owner.project.Files)
                filesToRemove.Add(file);
            foreach (VCFile file in filesToRemove)
                owner.project.RemoveFile(file);

        }

        public void Refresh()
        {
        }

        /// <summary>
        /// Only the first filter whose name matches exactly, with case counted, is removed. If no
        /// filter has that name, nothing happens.
        /// </summary>
        public void RemoveFilter(string name)
        {
            foreach (VCFilter filter in (IVCCollection)owner.project.Filters)
            {
                if (filter.Name == name)
                {
                    filter.Remove();
                    break;
                }
            }
        }

        VCProjectAdapter owner;
    }
    

	public void AddProjectReferenceTo(Project referencedProject)
	{
		VCReferences references = project.VCReferences as VCReferences;

		VCProjectReference reference = (VCProjectReference)references.AddProjectReference(referencedProject);

    }

    public IProjectFile TryGetFileByName(string name)
    {
        // The item is looked up by name, and null is returned when it is missing or is not a
        // VCFile.
        VCFile file = ((IVCCollection)project.Files).Item(name) as VCFile;

        if (file == null)
            return null;

        return new VcProjectFile(file);
    }

    public IProjectFolder RootPseudofolder
    {
        get
        {
            // A new wrapper is returned on each access. It holds no state of its own besides the
            // owner.
            return new RootFolder(this);
        }
    }

    public IProjectFolder GetFilterFolder(EnvDTE.ProjectItem item)
    {
        // Null is returned for a missing item and for an item whose object is not a VC filter.
        if (item == null)
            return null;

        VCFilter filter = item.Object as VCFilter;
        if (filter == null)
            return null;

        return new VcProjectFolder(filter, false);
    }

    public void AddProjectReference(IVCProject referencedProject)
    {
        // The other project's Object is passed to the engine; for a VCProjectAdapter, this is its
        // automation project.
        project.AddProjectReference(referencedProject.Object);
    }


    EnvDTE.Solution solution;
    string projectFilePath;
    
   VCProject project;

    /// <summary>
    /// The VC project of a project's IDE object (IProjectInfo.NativeProject, the automation
    /// project whose Object is the VC project), wrapped as VcProjectFactory.WrapProject wraps it;
    /// the object itself when it is one already; null for a project that is not a Visual C++ one.
    /// </summary>
    public static IVCProject FromNativeProject(object nativeProject)
    {
        // An object that already implements IVCProject is returned as it is, without a new
        // wrapper.
        if (nativeProject is IVCProject vcProject)
            return vcProject;
        var dteProject = nativeProject as EnvDTE.Project;
        // The automation project's FullName becomes the path that ReferencedProjectFullPaths
        // compares with each dependency's FileName.
        return dteProject?.Object is VCProject project ? new VCProjectAdapter(dteProject.DTE.Solution, project, dteProject.FullName) : null;
    }
}

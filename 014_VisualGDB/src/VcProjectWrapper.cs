using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Dravidor;
using MeldeTia;
using MeldeTia.Tools;
using System.Xml.Linq;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.VCProjectEngine;
using EnvDTE;
using VisualGDB.Resources;
using VisualGDB.Interfaces.Plugins;

class VcFileWrapper : IProjectFile
{
	VCFile _File;

	public VcFileWrapper(VCFile file)
	{
		_File = file;
	}

	public string FullPath
	{
		get
		{
			return _File.FullPath;
		}
	}

	/// <summary>
	/// Looks configurations up by full name, matched exactly. When no name matches, nothing
	/// changes.
	/// </summary>
	public void ExcludeFromBuild(string configuration, bool exclude)
	{
		var configs = _File.FileConfigurations as IVCCollection;
		// VC collections are 1-based, so the index runs from 1 through Count.
		for (int i = 1; i <= configs.Count; i++)
		{
			var cfg = (VCFileConfiguration)configs.Item(i);
			if (cfg.Name == configuration)
				cfg.ExcludedFromBuild = exclude;
		}
	}

	/// <summary>
	/// Returns null when no file configuration has the given name.
	/// </summary>
	public string ExpandMacros(string configuration, string experession)
	{
		var configs = _File.FileConfigurations as IVCCollection;
		for (int i = 1; i <= configs.Count; i++)
		{
			var cfg = configs.Item(i) as VCFileConfiguration;
			if (cfg.Name == configuration)
				return cfg.Evaluate(experession);
		}
		return null;
	}

	public void ReplaceRelativePath(string newPath)
	{
		_File.RelativePath = newPath;
	}

	/// <summary>
	/// An unknown configuration name counts as not excluded.
	/// </summary>
	public bool IsExcludedFromBuild(string configuration)
	{
		var configs = _File.FileConfigurations as IVCCollection;
		for (int i = 1; i <= configs.Count; i++)
		{
			var cfg = configs.Item(i) as VCFileConfiguration;
			if (cfg.Name == configuration)
				return cfg.ExcludedFromBuild;
		}
		return false;
	}

	public string ItemType
	{
		get
		{
			return null;
		}
		set
		{
		}
	}

	public string GetCustomPropertyValue(string name, string itemType)
	{
		throw new NotSupportedException();
	}
}

/// <summary>
/// Wraps one VC filter as a project folder. The constructor rejects null with an ArgumentException.
/// </summary>
class VcFilterFolder : IProjectFolder
{
	VCFilter _Filter;
	readonly bool IsRootPseudoFolder;
	public VcFilterFolder(VCFilter folder, bool isRootPseudoFolder = false)
	{
		if (folder == null)
			throw new ArgumentException("Trying to wrap a non-existing folder");
		_Filter = folder;
		IsRootPseudoFolder = isRootPseudoFolder;
	}

	public IProjectFolder[] Subfolders
	{
		get
		{
			var result = new List<IProjectFolder>();
			if (_Filter.Filters != null)
				foreach (VCFilter filter in (IVCCollection)_Filter.Filters)
				{
					result.Add(new VcFilterFolder(filter));
				}
			return result.ToArray();
		}
	}

	public IProjectFile[] Files
	{
		get
		{
			var result = new List<IProjectFile>();
			foreach (VCFile file in (IVCCollection)_Filter.Files)
			{
				result.Add(new VcFileWrapper(file));
			}
			return result.ToArray();
		}
	}

	public string Name
	{
		get
		{
			return _Filter.Name;
		}
	}
}

class VcProjectWrapper : IVCProject
{
	VCProject _Project;
	Solution _DTE;
	string _FileName;

	/// <summary>
	/// The project file name is kept so ReferencedProjectFullPaths can find this project's entry
	/// among the solution's build dependencies.
	/// </summary>
	public VcProjectWrapper(Solution msdevDTE, VCProject project, string projectFileName)
	{
		_DTE = msdevDTE;
		_Project = project;
		_FileName = projectFileName;
	}

	public string Name
	{
		get
		{
			return _Project.Name;
		}
	}

	public string FullPath
	{
		get
		{
			return _Project.ProjectFile;
		}
	}

	public IVCConfiguration[] Configurations
	{
		get
		{
			var result = new List<IVCConfiguration>();
			foreach (VCConfiguration cfg in (IVCCollection)_Project.Configurations)
			{
				try
				{
					// Picks the wrapper type from the configuration type. A configuration that has
					// already been disposed is left out instead of failing the whole list.
					if (cfg.ConfigurationType == ConfigurationTypes.typeUnknown)
						result.Add(new MakeConfiguration(cfg));
					else
						result.Add(new MSBuildConfiguration(cfg));
				}
				catch (System.ObjectDisposedException) { }
			}
			return result.ToArray();
		}
	}

	/// <summary>
	/// AddConfiguration can create one configuration per platform. All of them are set to makefile
	/// type, but only the first match is returned with the template applied. Returns null when none
	/// is found.
	/// </summary>
	public IMakeConfiguration AddMakeConfiguration(IMakeConfiguration template, string name)
	{
		using (var progress = Diagnostics2.logInstance.TryBeginSynchronousOperation())
		{
			progress?.ReportFeedback("Adding configuration " + name + "...");
			_Project.AddConfiguration(name);

			progress?.ReportFeedback("Searching for matching configuration objects...");
			var result = new List<VCConfiguration>();
			foreach (VCConfiguration cfg in (IVCCollection)_Project.Configurations)
			{
				// Errors on one configuration are swallowed so the others are still converted.
				try
				{
					if (cfg.ConfigurationName == name)
					{
						progress?.ReportFeedback(string.Format("Found {0}, type={1}...", cfg.Name, cfg.ConfigurationType));
						cfg.ConfigurationType = ConfigurationTypes.typeUnknown;
						progress?.ReportFeedback("Set type to 'NMake'");
						VCNMakeTool nmakeTool = (VCNMakeTool)((IVCCollection)cfg.Tools).Item("VCNMakeTool");
						progress?.ReportFeedback("NMake tool " + ((nmakeTool != null) ? "found" : "NOT FOUND"));
						result.Add(cfg);
					}
				}
				catch
				{ }
			}
			progress?.ReportFeedback(string.Format("Found {0} matching configurations.", result.Count));
			if (result.Count > 0)
				return new MakeConfiguration(result[0], template);
			return null;
		}
	}

	/// <summary>
	/// Only the first configuration with this name is converted to application type; configurations
	/// on other platforms keep their type.
	/// </summary>
	public IMSBuildConfiguration AddMSBuildConfiguration(string name)
	{
		_Project.AddConfiguration(name);

		foreach (VCConfiguration cfg in (IVCCollection)_Project.Configurations)
		{
			if (cfg.ConfigurationName == name)
			{
				cfg.ConfigurationType = ConfigurationTypes.typeApplication;
				return new MSBuildConfiguration(cfg);
			}
		}
		return null;
	}


	/// <summary>
	/// Results line up with configurationNames by index. Any name with no configuration on the new
	/// platform leaves a null slot.
	/// </summary>
	public IMSBuildConfiguration[] AddNewPlatformAndEnsureConfigurations(string platform, params string[] configurationNames)
	{
		_Project.AddPlatform(platform);
		var result = new IMSBuildConfiguration[configurationNames.Length];
		foreach (var name in configurationNames)
			_Project.AddConfiguration(name);
		foreach (VCConfiguration cfg in (IVCCollection)_Project.Configurations)
			if (cfg.Name.EndsWith("|" + platform))
			{
				string configName = cfg.ConfigurationName;
				for (int i = 0; i < configurationNames.Length; i++)
					if (configName == configurationNames[i])
					{
						result[i] = new MSBuildConfiguration(cfg);
						break;
					}
			}
		return result;
	}

	public IProjectFile[] AllFileObjects
	{
		get
		{
			var result = new List<IProjectFile>();
			foreach (VCFile file in (IVCCollection)_Project.Files)
			{
				result.Add(new VcFileWrapper(file));
			}
			return result.ToArray();
		}
	}

	public string[] ReferencedProjectFullPaths
	{
		get
		{
			var result = new List<string>();
			foreach (BuildDependency bd in _DTE.SolutionBuild.BuildDependencies)
			{
				// Only the dependency entry for this project's file contributes; the results are
				// the file names of the projects it requires.
				if (bd.Project == null || bd.Project.FileName != _FileName)
					continue;
				foreach (EnvDTE.Project p in (object[])bd.RequiredProjects)
				{
					result.Add(p.FileName);
				}
			}
			return result.ToArray();
		}
	}

	public object Object
	{
		get
		{
			return (Project)_Project.Object;
		}
	}

	public IProjectFolder GetFolderForItem(ProjectItem item)
	{
		if (item == null)
			return null;
		VCFilter filter = item.Object as VCFilter;
		if (filter == null)
			return null;
		return new VcFilterFolder(filter, false);
	}

	public void AddVsProjectReference(EnvDTE.Project p)
	{
		var reference = (_Project.VCReferences as VCReferences).AddProjectReference(p);
	}

	public IProjectFile TryGetFileByName(string name)
	{
		var file = (_Project.Files as IVCCollection).Item(name) as VCFile;
		if (file == null)
			return null;
		return new VcFileWrapper(file);
	}

	public void AddProjectReference(IVCProject projectToAdd)
	{
		_Project.AddProjectReference(projectToAdd.Object);
	}

	/// <summary>
	/// Project root shown as a folder. Its children come from the project's top-level Items, split
	/// into filters and files.
	/// </summary>
	class RootFolder : IProjectFolder
	{
		VcProjectWrapper _Project;

		public RootFolder(VcProjectWrapper project)
		{
			_Project = project;
		}

		public IProjectFolder[] Subfolders
		{
			get
			{
				var result = new List<IProjectFolder>();
				foreach (var obj in (IVCCollection)_Project._Project.Items)
					if (obj is VCFilter)
						result.Add(new VcFilterFolder((VCFilter)obj));
				return result.ToArray();
			}
		}

		public IProjectFile[] Files
		{
			get
			{
				var result = new List<IProjectFile>();
				foreach (var obj in (IVCCollection)_Project._Project.Items)
					if (obj is VCFile)
						result.Add(new VcFileWrapper((VCFile)obj));
				return result.ToArray();
			}
		}

		/// <summary>
		/// Looks up an existing file by file name only, without its directory. When the lookup
		/// fails or throws, the path is added as a new file.
		/// </summary>
		public IProjectFile GetOrAddFile(string path)
		{
			try
			{
				var file = (_Project._Project.Files as IVCCollection).Item(Path.GetFileName(path)) as VCFile;
				if (file != null)
					return new VcFileWrapper(file);
			}
			catch { }

			return new VcFileWrapper((VCFile)_Project._Project.AddFile(path));
		}

		public bool RemoveFilesByPath(string path)
		{
			// Files are collected first and removed afterward, so the project's file collection is
			// not changed while it is being enumerated.
			var ExistingFiles = new List<VCFile>();
			foreach (VCFile file in (IVCCollection)_Project._Project.Files)
			{
				// Matching is case-insensitive on RelativePath, so the path must be given in the
				// same relative form.
				if (StringComparer.InvariantCultureIgnoreCase.Compare(file.RelativePath, path) == 0)
					ExistingFiles.Add(file);
			}

			foreach (VCFile file in ExistingFiles)
				_Project._Project.RemoveFile(file);
			return ExistingFiles.Count > 0;
		}

		public string Name { get { return _Project._Project.Name; } }

		public void RemoveAllFiles()
		{
			var ExistingFiles = new List<VCFile>();
			foreach (VCFile file in (IVCCollection)_Project._Project.Files)
			{
				ExistingFiles.Add(file);
			}

			foreach (VCFile file in ExistingFiles)
				_Project._Project.RemoveFile(file);
		}

		public void Refresh() {}

		public void RemoveSubfolder(string name)
		{
			// Removes only the first filter with this exact name; later duplicates remain.
			foreach (VCFilter filt in (IVCCollection)_Project._Project.Filters)
				if(filt.Name == name)
				{
					filt.Remove();
					return;
				}
		}
	}

	public IProjectFolder RootPseudofolder
	{
		get
		{
			return new RootFolder(this);
		}
	}
}

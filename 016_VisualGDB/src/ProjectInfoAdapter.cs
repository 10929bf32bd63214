using System;
using System.IO;
using System.Linq;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using VisualGDB;
using VisualGDB.Interfaces.Plugins;

/// <summary>
/// A project that the package loads itself (a CMakeProjectModel shown by an IDE project node) as
/// the package's commands see a project (IProjectInfo): its file is its settings file, its
/// configurations are those the model offers, its property values come from the model, and its
/// IDE object is the automation object of the node that hosts it.
/// </summary>
internal class ProjectInfoAdapter : IProjectInfo
{
	readonly CMakeProjectModel _Model;

	ProjectInfoAdapter(CMakeProjectModel model)
	{
		_Model = model;
	}

	/// <summary>
	/// Null for a model without a settings file.
	/// </summary>
	public static IProjectInfo Create(CMakeProjectModel coreProject)
	{
		if (coreProject?.ProjectFilePath == null)
			return null;
		return new ProjectInfoAdapter(coreProject);
	}

	public string FullName => _Model.ProjectFilePath;

	/// <summary>
	/// The file name without its extension, as the project node shows it.
	/// </summary>
	public string Name2 => Path.GetFileNameWithoutExtension(_Model.ProjectFilePath);

	public string UniqueName => (NativeProject as EnvDTE.Project)?.UniqueName ?? FullName;

	/// <summary>
	/// The automation object (EnvDTE.Project) of the IDE node that hosts the model.
	/// </summary>
	public object NativeProject
	{
		get
		{
			var hierarchy = _Model.Host as IVsHierarchy;
			if (hierarchy != null && ErrorHandler.Succeeded(hierarchy.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ExtObject, out object extObject)))
				return extObject;
			return null;
		}
	}

	public ConfigurationIdentifier ActiveConfiguration
	{
		get
		{
			var active = _Model.ActiveConfiguration;
			return active == null ? default(ConfigurationIdentifier) : ToIdentifier(active);
		}
	}

	public ConfigurationBase[] Configurations => (_Model.GetConfigurationManager()?.Configurations ?? new DeviceInfo[0]).Select(c => (ConfigurationBase)new ModelConfiguration(ToIdentifier(c))).ToArray();

	public ConfigurationBase GetConfiguration(ConfigurationIdentifier configuration, bool throwIfNotFound = true)
	{
		var found = (_Model.GetConfigurationManager()?.Configurations ?? new DeviceInfo[0]).FirstOrDefault(c => ToIdentifier(c).NameIncludingPlatform == configuration.NameIncludingPlatform);
		if (found == null)
		{
			if (throwIfNotFound)
				throw new Exception(FullName + " does not contain a configuration called " + configuration.NameIncludingPlatform);
			return null;
		}
		return new ModelConfiguration(ToIdentifier(found));
	}

	/// <summary>
	/// The model's settings file serves every configuration.
	/// </summary>
	public ProjectSettingsFileInfo GetSettingsFileInfo(ConfigurationBase configuration = null) => new ProjectSettingsFileInfo(_Model.ProjectFilePath);

	/// <summary>
	/// The model's own settings; with writeable set (or after MarkDirty) the model saves them when
	/// the result is disposed.
	/// </summary>
	public IVisualGDBPackageWrapper OpenSettings(bool writeable)
	{
		var info = GetSettingsFileInfo();
		if (!info.SettingsFileExists)
			throw new Exception(info.SettingsFile + " does not exist");
		return new ModelSettingsScope(_Model, writeable);
	}

	public string[] GetPropertyValues(string settingName) => _Model.GetPropertyValues(settingName);

	/// <summary>
	/// Nothing of the IDE's project is cached: each call asks the model and its node again.
	/// </summary>
	public void UpdatePathCaches()
	{
	}

	static ConfigurationIdentifier ToIdentifier(DeviceInfo configuration) => new ConfigurationIdentifier(configuration.ImplicitConfigurationName, configuration.ImplicitPlatformName);

	/// <summary>
	/// A configuration of the model: it has no IDE configuration object, and the model keeps its
	/// include directories in its own code model, so it gives the IDE's IntelliSense none.
	/// </summary>
	class ModelConfiguration : ConfigurationBase
	{
		public ModelConfiguration(ConfigurationIdentifier store)
		{
			Store = store;
		}

		public ConfigurationIdentifier Store { get; }

		public IVCConfiguration Configuration => null;

		public string[] GetIntelliSenseDirectories() => new string[0];
	}

	class ModelSettingsScope : IVisualGDBPackageWrapper
	{
		readonly CMakeProjectModel _Model;
		bool _SaveOnDispose;

		public ModelSettingsScope(CMakeProjectModel model, bool writeable)
		{
			_Model = model;
			_SaveOnDispose = writeable;
		}

		public VisualGDBProjectSettings2 ProjectSettings => _Model.ProjectSettings;

		public void MarkDirty() => _SaveOnDispose = true;

		public void Dispose()
		{
			if (_SaveOnDispose)
				_Model.SaveSettings();
		}
	}
}

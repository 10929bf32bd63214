using System;
using System.Linq;

/// <summary>
/// A configuration of a project that the package loads itself and whose settings its own
/// designer edits (a PresetsService: the code-model projects) as the properties editor takes it:
/// the project is the target (CMakeConfiguration2), the run-time configuration (null: the active
/// one) the device; it has no VC configuration.
/// </summary>
internal class CMakeProjectDescriptor : IProjectDescriptor
{
	readonly CMakeProjectModel _Model;

	public CMakeProjectDescriptor(PresetsService presets, DeviceInfo configuration)
	{
		_Model = presets as CMakeProjectModel ?? throw new ArgumentException("The project settings of " + presets?.GetFilePath() + " are not kept by a project model");
		Target = new CMakeConfiguration2(_Model);
		Device = configuration ?? _Model.ActiveConfiguration;
	}

	public BuildTarget3 Target { get; }

	public DeviceInfo Device { get; }

	public VisualGDB.Interfaces.Plugins.IVCConfiguration Configuration => null;

	public ConfigurationIdentifier Config => new ConfigurationIdentifier(Device?.ImplicitConfigurationName, Device?.ImplicitPlatformName);

	public string Name => Config.NameIncludingPlatform;

	/// <summary>
	/// The files of the project's code model.
	/// </summary>
	public string[] ListSources() => _Model.GetFilesWithExtension("");

	/// <summary>
	/// Throws when the configuration is no longer one of the project's.
	/// </summary>
	public void Validate()
	{
		if (Device != null && _Model.GetConfigurationManager()?.Configurations?.Contains(Device) != true)
			throw new Exception("Configuration " + Name + " no longer exists in " + _Model.ProjectFilePath);
	}

	/// <summary>
	/// The properties editor's model of the configuration, at the page the project was asked to
	/// show (ShowProjectPropertiesPage), else at the first one.
	/// </summary>
	public VisualGDB.Common_GUI.Configuration_editors.ProjectPropertiesEditModel CreateModel()
	{
		return new CMakeProjectPropertiesEditModel(this, false, null, _Model.TakeRequestedPropertiesPage());
	}
}

using VisualGDB.Backend.UserProjectTemplate;
using VisualGDB.Interfaces.Plugins;

/// <summary>
/// The MSBuild properties that a user project template (MSBuildSettingsTemplate, exported by
/// MSBuildSubsystem.CreateBuildSettings) carries, written into each configuration of a project
/// made from it.
/// </summary>
internal class MSBuildTemplateSettings
{
	readonly MSBuildSettingsTemplate _Template;

	public MSBuildTemplateSettings(MSBuildSettingsTemplate template)
	{
		_Template = template;
	}

	/// <summary>
	/// Sets every exported property of every rule to its exported value.
	/// </summary>
	public void Apply(IVCConfiguration configuration)
	{
		foreach (var rule in _Template.Rules ?? new MSBuildRule[0])
			foreach (var property in rule.Properties ?? new MSBuildProperty[0])
				configuration.SetCustomPropertyValue(rule.Name, property.Name, property.Value);
	}
}

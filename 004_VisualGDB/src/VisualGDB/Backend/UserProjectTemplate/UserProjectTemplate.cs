namespace VisualGDB.Backend.UserProjectTemplate
{
	/// <summary>
	/// A project template that the user exported from a configuration (ITemplateProvider.CreateProjectTemplate);
	/// each kind of project (Linux, embedded) has its own, with the build settings that its build
	/// subsystem made (BuildSettingsProvider.CreateBuildSettings).
	/// </summary>
	public abstract class UserProjectTemplate
	{
		public BuildSettingsTemplate BuildSettings;
	}
}

namespace VisualGDB.Backend.UserProjectTemplate
{
	/// <summary>
	/// The properties of one MSBuild rule (such as "Gcc" or "Ld") that an exported configuration
	/// sets (MSBuildSettingsTemplate).
	/// </summary>
	public class MSBuildRule
	{
		public string Name;
		public MSBuildProperty[] Properties;
	}
}

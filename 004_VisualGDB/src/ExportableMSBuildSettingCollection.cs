/// <summary>
/// The MSBuild rules and their properties whose values a project configuration exports.
/// </summary>
public class ExportableMSBuildSettingCollection
{
	public Rule[] Rules;

	public class Rule
	{
		public string Name;
		public Property[] Properties;
	}

	public class Property
	{
		public string Name;
	}
}

/// <summary>
/// The names of the configurations in which a project builds and runs its unit tests (an ESP-IDF
/// project's test configurations): each configuration of the project has a twin whose name is its
/// own with TestSuffix, and the solution switches to that twin to run the tests.
/// </summary>
internal static class ConfigurationNames
{
	public const string TestSuffix = "-Tests";

	/// <summary>
	/// The test twin of a configuration: "Debug" gives "Debug-Tests".
	/// </summary>
	public static string GetTestConfigurationName(string name)
	{
		return name + TestSuffix;
	}

	/// <summary>
	/// The configuration whose test twin the name is ("Debug-Tests" gives "Debug"); null for a
	/// name that is no test configuration's.
	/// </summary>
	public static string GetMainConfigurationName(string name)
	{
		if (name == null || !name.EndsWith(TestSuffix, System.StringComparison.InvariantCultureIgnoreCase) || name.Length == TestSuffix.Length)
			return null;
		return name.Substring(0, name.Length - TestSuffix.Length);
	}
}

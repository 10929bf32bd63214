namespace VisualGDB.TestEngine
{
	/// <summary>
	/// A unit test framework that projects can use (its TestFramework.xml, or one of the built-in
	/// definitions).
	/// </summary>
	public class TestFrameworkDefinition
	{
		public string ID;
		public string Name;
	}
}

using System.Xml.Serialization;

namespace VisualGDB.Backend.Embedded.IntegrationTests
{
	/// <summary>
	/// A test set file: tests that run a program under the debugger and check what it does, each a
	/// list of steps (EmbeddedIntegrationTest). The test set editor loads and saves it; a test
	/// container names the files of its test sets, and EmbeddedTestRunner runs their tests.
	/// </summary>
	public class VisualGDBTestSet
	{
		public Test[] Tests;

		[XmlInclude(typeof(EmbeddedIntegrationTest))]
		public abstract class Test
		{
			public string Name;

			public override string ToString() => Name;
		}
	}
}

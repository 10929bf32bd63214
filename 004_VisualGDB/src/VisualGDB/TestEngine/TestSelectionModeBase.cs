using System.Xml.Serialization;
using MeldeTia;

namespace VisualGDB.TestEngine
{
	/// <summary>
	/// How the tests chosen for a run are passed to the test program.
	/// </summary>
	[XmlInclude(typeof(ArgumentBasedTestSelection)), XmlInclude(typeof(HookBasedTestSelection)), XmlInclude(typeof(HookBasedTestSelectionViaNames)), XmlInclude(typeof(ESPIDFTestSelection)), XmlInclude(typeof(GreenteaTestSelection))]
	public abstract class TestSelectionModeBase
	{
		public enum TestIDType
		{
			PrimaryID,
			SecondaryID,
		}

		/// <summary>
		/// The program gets the chosen tests on its command line: each test expands
		/// PerTestArgumentTemplate ($(TestID), $(TestAddress) and the groups of TestIDRegex), the
		/// results are joined into $(PerTestArguments) for GlobalArgumentTemplate.
		/// </summary>
		public class ArgumentBasedTestSelection : TestSelectionModeBase
		{
			public string GlobalArgumentTemplate;
			public string PerTestArgumentTemplate;
			public string PerTestArgumentSeparator;
			public TestIDType IDType;
			public SerializableRegex TestIDRegex;
			/// <summary>
			/// A {0} format that names a response file holding the arguments, used on remote
			/// targets when the line is longer than CommandLineLengthLimit.
			/// </summary>
			public string ResponseFileFormat;
			public int CommandLineLengthLimit;
		}

		/// <summary>
		/// The program stops at HookedEntry with its test array in memory; the tests that are not
		/// chosen are zeroed in it before the program goes on.
		/// </summary>
		public class HookBasedTestSelection : TestSelectionModeBase
		{
			public string HookedEntry;
			public string TestCountExpression;
			public string AddressOfTestArrayExpression;
		}

		/// <summary>
		/// As HookBasedTestSelection, with the tests told apart by the name that
		/// TestNameExpression gives for an entry ("#" its index, "&amp;" its address).
		/// </summary>
		public class HookBasedTestSelectionViaNames : HookBasedTestSelection
		{
			public string TestNameExpression;
		}
	}
}

using System.Xml.Serialization;

namespace VisualGDB.TestEngine
{
	/// <summary>
	/// A breakpoint the runner sets in the test program (at Expression) and handles when the
	/// program stops there; a Required hook that cannot be set fails the run.
	/// </summary>
	[XmlInclude(typeof(TestsCompletedHook)), XmlInclude(typeof(GenericFailHook))]
	public class TestHook
	{
		public string Expression;
		public bool Required;
		/// <summary>
		/// The frames of the framework's own code on top of the stack when the program stops here.
		/// </summary>
		public int SkippedFrames;

		/// <summary>
		/// The program has run all its tests: the report is complete.
		/// </summary>
		public class TestsCompletedHook : TestHook
		{
		}

		/// <summary>
		/// The current test failed with FailMessage; AbortFurtherTests ends the run.
		/// </summary>
		public class GenericFailHook : TestHook
		{
			public string FailMessage;
			public bool AbortFurtherTests;
		}
	}
}

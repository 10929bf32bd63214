using System.Linq;

/// <summary>
/// The tests of one mbed test run, by test suite (one greentea test binary each), in the order
/// in which their suites first come among the requested tests.
/// </summary>
class DebuggableTestSet
{
	public TestSetGroup[] m_testsets;

	/// <summary>
	/// The tests of all suites.
	/// </summary>
	public CallFrame[] AllTestCases => m_testsets.SelectMany(s => s.m_testCases).ToArray();

	public class TestSetGroup
	{
		/// <summary>
		/// The suite: the test binary that runs its tests.
		/// </summary>
		public string m_name;

		public CallFrame[] m_testCases;
	}
}

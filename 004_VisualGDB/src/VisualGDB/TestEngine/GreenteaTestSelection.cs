namespace VisualGDB.TestEngine
{
	/// <summary>
	/// The mbed greentea test binary runs the test cases it is built with after the host's sync and
	/// names each one in its report (GreenteaTestReportingChannel); the runner keeps the results of
	/// the chosen tests only (GreenteaTestRunner). A test binary is chosen per test suite.
	/// </summary>
	public class GreenteaTestSelection : TestSelectionModeBase
	{
	}
}

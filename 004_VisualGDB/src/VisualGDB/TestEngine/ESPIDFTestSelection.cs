namespace VisualGDB.TestEngine
{
	/// <summary>
	/// The ESP-IDF test application runs the tests it is built with and names each one in its
	/// report (ESPIDFTestReportingChannel); the runner keeps the results of the chosen tests only
	/// (GreenteaReportChannel).
	/// </summary>
	public class ESPIDFTestSelection : TestSelectionModeBase
	{
	}
}

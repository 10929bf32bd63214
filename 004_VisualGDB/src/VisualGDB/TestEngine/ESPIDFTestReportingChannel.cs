namespace VisualGDB.TestEngine
{
	/// <summary>
	/// The ESP-IDF test application prints its report as greentea key-value lines
	/// ({{__testcase_start;name}}, {{__testcase_finish;name;passed;failed}}, {{end;result}}) into
	/// the program output that the debug session relays; GreenteaReportChannel reads them.
	/// </summary>
	public class ESPIDFTestReportingChannel : TestReportChannelBase
	{
	}
}

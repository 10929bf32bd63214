namespace VisualGDB.TestEngine
{
	/// <summary>
	/// The mbed greentea test binary prints its report as greentea key-value lines
	/// ({{__sync;id}}, {{__timeout;seconds}}, {{__testcase_start;name}},
	/// {{__testcase_finish;name;passed;failed}}, {{end;result}}) to the board's serial port, whose
	/// name and speed the project gives (the COM port of its settings, the stdio baud rate of its
	/// code model); GreenteaTestRunner reads them there.
	/// </summary>
	public class GreenteaTestReportingChannel : TestReportChannelBase
	{
	}
}

using System.Xml.Serialization;

namespace VisualGDB.TestEngine
{
	/// <summary>
	/// How the test program sends its reports (see TestReportingProtocolReader) to the runner.
	/// </summary>
	[XmlInclude(typeof(SemihostingBasedTestChannel)), XmlInclude(typeof(PipeBasedTestChannelWithEnv)), XmlInclude(typeof(LocalSocketTestChannelWithEnv)), XmlInclude(typeof(LocalSocketTestChannelWithHook)), XmlInclude(typeof(ESPIDFTestReportingChannel)), XmlInclude(typeof(GreenteaTestReportingChannel))]
	public abstract class TestReportChannelBase
	{
		/// <summary>
		/// Through the debugger's semihosting channel of an embedded target; 0 means the default
		/// channel.
		/// </summary>
		public class SemihostingBasedTestChannel : TestReportChannelBase
		{
			public int ChannelNumber;
		}

		/// <summary>
		/// Through a pipe (or socket) that the runner creates for the run.
		/// </summary>
		public abstract class PipeBasedTestChannelBase : TestReportChannelBase
		{
			public string PipeTimestampVariableName;
		}

		/// <summary>
		/// The program finds the pipe in the environment variable EnvironmentVariableName.
		/// </summary>
		public class PipeBasedTestChannelWithEnv : PipeBasedTestChannelBase
		{
			public string EnvironmentVariableName;
		}

		/// <summary>
		/// A local socket (Android) named in the environment; SocketReadyHook is where the program
		/// has it open.
		/// </summary>
		public class LocalSocketTestChannelWithEnv : PipeBasedTestChannelWithEnv
		{
			public string SocketReadyHook;
		}

		/// <summary>
		/// A local socket (Android) whose name the runner writes at PipeNameAreaAddress when the
		/// program stops at ChannelSelectionHook.
		/// </summary>
		public class LocalSocketTestChannelWithHook : PipeBasedTestChannelBase
		{
			public string ChannelSelectionHook;
			public string PipeNameAreaAddress;
			public string SocketReadyHook;
		}
	}
}

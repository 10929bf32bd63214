using ZalmeZa.Commands;

namespace BSPEngine
{
	/// <summary>
	/// The settings of a user-specified GDB stub: the command that starts it and the TCP port GDB
	/// connects to.
	/// </summary>
	public interface ICustomStubController
	{
		CommandLineAction Action { get; }
		int TCPPort { get; }
	}
}

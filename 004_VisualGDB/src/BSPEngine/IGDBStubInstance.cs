using System;
using System.Threading;

namespace BSPEngine
{
	/// <summary>
	/// A running GDB stub (a debug server such as OpenOCD) that GDB connects to.
	/// </summary>
	public interface IGDBStubInstance : IDisposable
	{
		/// <summary>
		/// The program of the stub, null when the stub runs no program of its own.
		/// </summary>
		IExternalToolInstance Tool { get; }

		/// <summary>
		/// Where GDB connects: a TCP port (int), a Stream, or null when the stub cannot be tested.
		/// </summary>
		object LocalGDBEndpoint { get; }

		/// <summary>
		/// Waits until the stub accepts connections; false when it ended or the wait was aborted.
		/// </summary>
		bool WaitForToolToStart(ManualResetEvent abortFlag);

		ILiveMemoryEvaluator CreateLiveMemoryEvaluator(IDebugStartService host);

		/// <summary>
		/// The reason the stub failed, read from its output; null when its output names none.
		/// </summary>
		string TryGetMeaningfulErrorMessageFromStubOutput();

		/// <summary>
		/// Sorts the stub's output lines for its console; null: shown as plain text.
		/// </summary>
		IConsoleOutputClassifier OutputClassifier { get; }

		/// <summary>
		/// Runs the method's GDB startup commands once GDB is started: connects it to the stub and
		/// programs the device as the method says.
		/// </summary>
		void ConnectGDBToStub(IDebugStartService host, ISimpleGDBSession session);
	}
}

namespace BSPEngine
{
	/// <summary>
	/// Starts the GDB stub of a configured debug method (ConfiguredDebugMethod.Controller).
	/// </summary>
	public interface IDebugMethodController
	{
		/// <summary>
		/// Whether the stub reports an endpoint that a test can connect GDB to.
		/// </summary>
		bool SupportsConnectionTesting { get; }

		IGDBStubInstance StartGDBStub(IDebugStartService host, DebugStartContext context);
	}
}

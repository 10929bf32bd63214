namespace BSPEngine
{
	/// <summary>
	/// A GDB stub that can let the target run on after a connection test has stopped it.
	/// </summary>
	public interface IGDBStubInstance2 : IGDBStubInstance
	{
		void ResumeTarget();
	}
}

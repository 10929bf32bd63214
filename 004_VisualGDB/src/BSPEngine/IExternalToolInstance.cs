namespace BSPEngine
{
	/// <summary>
	/// A program that a debug method started (a GDB stub), with the output it printed.
	/// </summary>
	public interface IExternalToolInstance
	{
		bool IsRunning { get; }

		/// <summary>
		/// All output the program has printed so far.
		/// </summary>
		string AllText { get; }

		void TerminateProgram();
	}
}

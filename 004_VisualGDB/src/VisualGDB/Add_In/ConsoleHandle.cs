namespace VisualGDB.Add_In
{
	/// <summary>
	/// A console as the console manager lists it: its buffer, and whether the output windows show
	/// the time each line came at.
	/// </summary>
	public class ConsoleHandle
	{
		public ConsoleBuffer Console { get; }
		public bool AccumulateWithTimestamps { get; }

		public ConsoleHandle(ConsoleBuffer console, bool accumulateWithTimestamps)
		{
			Console = console;
			AccumulateWithTimestamps = accumulateWithTimestamps;
		}
	}
}

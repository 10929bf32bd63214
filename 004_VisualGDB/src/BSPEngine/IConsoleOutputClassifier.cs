namespace BSPEngine
{
	/// <summary>
	/// Sorts the lines that a GDB stub prints (errors, warnings, plain output) for its console; a
	/// stub without one shows its output as plain text.
	/// </summary>
	public interface IConsoleOutputClassifier
	{
	}
}

namespace VisualGDBExtensibility
{
	/// <summary>
	/// What a finished command printed (standard output and errors, line by line) and its exit code.
	/// </summary>
	public class CommandOutput
	{
		public int ExitCode;
		public string[] Output;
		public string[] ErrorOutput;
	}
}

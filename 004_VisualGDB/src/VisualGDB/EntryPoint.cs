namespace VisualGDB
{
	/// <summary>
	/// Called by the launcher (part 009); the command-line runner sets the exit code itself.
	/// </summary>
	public static class EntryPoint
	{
		public static void Main(string[] args)
		{
			CommandLineRunner.Main(args);
		}
	}
}

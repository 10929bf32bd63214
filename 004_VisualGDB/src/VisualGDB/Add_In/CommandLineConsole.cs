using ZalmeZa.Commands;

namespace VisualGDB.Add_In
{
	/// <summary>
	/// The console of a program that was started from a command line (a build step, a custom
	/// action, a tool): the command line stays with it, so that it can be exported.
	/// </summary>
	public class CommandLineConsole : ConsoleBuffer
	{
		public CommandLineAction LaunchedProgram { get; }

		public CommandLineConsole(CommandLineAction launchedProgram)
		{
			LaunchedProgram = launchedProgram;
		}
	}
}

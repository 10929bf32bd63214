using ZalmeZa.Commands;
using ZalmeZa.Documents;

namespace GardaTec.Terminal
{
	/// <summary>
	/// A command that the smart terminal runs: its command line (run by the shell of the machine),
	/// the directory it runs in, whose TargetID names the machine (null: this computer), and the
	/// changes to the environment that it runs with (null: none).
	/// </summary>
	public class TerminalProcessRequest
	{
		public readonly string CommandLine;
		public readonly DocumentPath WorkingDirectory;
		public readonly ModifiedEnvirionment Environment;

		public TerminalProcessRequest(string commandLine, DocumentPath workingDirectory, ModifiedEnvirionment environment)
		{
			CommandLine = commandLine;
			WorkingDirectory = workingDirectory;
			Environment = environment;
		}

		public string TargetID => WorkingDirectory.TargetID;
	}
}

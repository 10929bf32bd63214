using System.IO;
using ZalmeZa.Commands;

namespace VisualGDB.WPF.Embedded
{
	/// <summary>
	/// The git commands that an Espressif SDK checkout runs: the git that the toolchain brings
	/// (a Cygwin toolchain's bin folder) where it has one, else the git found on this computer.
	/// </summary>
	public static class GitCommandBuilder
	{
		public static CommandLineAction Build(EspressifToolchainInfo toolchain, string workingDirectory, string arguments)
		{
			string git = null;
			if (toolchain.IsCygwin && toolchain.ToolchainDir != null)
			{
				string bundled = Path.Combine(toolchain.ToolchainDir, "bin", "git.exe");
				if (File.Exists(bundled))
					git = bundled;
			}

			return new CommandLineAction
			{
				Command = git ?? GitPathLocator.GetToolPath(GitPathLocator.Tool.Git),
				Arguments = arguments,
				WorkingDirectory = workingDirectory,
			};
		}
	}
}

using System.Collections.Generic;

namespace VisualGDBExtensibility
{
	/// <summary>
	/// A program to start, with its arguments, working directory and the environment variables set
	/// for it.
	/// </summary>
	public class ProcessLaunchParameters
	{
		public string Executable;
		public string Arguments;
		public string WorkingDirectory;
		public Dictionary<string, string> EnvironmentVariables;

		public ProcessLaunchParameters()
		{
		}

		public ProcessLaunchParameters(string executable, string arguments, string workingDirectory, Dictionary<string, string> environmentVariables)
		{
			Executable = executable;
			Arguments = arguments;
			WorkingDirectory = workingDirectory;
			EnvironmentVariables = environmentVariables;
		}

		public override string ToString() => Executable + " " + Arguments;
	}
}

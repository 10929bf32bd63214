using System.Collections.Generic;
using System.Text;
using VisualGDBProjectHelpers;

namespace ZalmeZa.Commands
{
    /// <summary>
    /// A command to run: the program, its arguments, the directory and environment to run it in,
    /// and the machine that runs it (none for this computer).
    /// </summary>
    public class CommandLineAction : CustomActionBase
    {
        public string Command;
        public string Arguments;
        public string WorkingDirectory;
        public ModifiedEnvirionment Environment;
        public RemoteHostSettings RemoteHost;
        public bool? BackgroundMode;

        public bool IsRemote
        {
            get { return RemoteHostSettings.IsValid(RemoteHost); }
        }

        /// <summary>
        /// The program and its arguments as one line. A program path with spaces is quoted; an
        /// empty program leaves the arguments alone (they then hold the whole command line).
        /// </summary>
        public string CommandLine
        {
            get { return JoinCommandLine(Command, Arguments); }
        }

        public void AppendArguments(string arguments)
        {
            if (string.IsNullOrEmpty(Arguments))
                Arguments = arguments;
            else if (!string.IsNullOrEmpty(arguments))
                Arguments += " " + arguments;
        }

        public CommandLineAction Clone()
        {
            var result = (CommandLineAction)MemberwiseClone();
            result.Environment = Environment?.Clone();
            return result;
        }

        /// <summary>
        /// A copy (of the same kind) with the project's variables expanded in the program, the
        /// arguments and the directory; with expandEnvironment also in the environment's values.
        /// </summary>
        public CommandLineAction ExpandVariables(BuildEnvironment env, bool expandEnvironment)
        {
            var result = Clone();
            result.Command = env.ExpandVariables(Command);
            result.Arguments = env.ExpandVariables(Arguments);
            result.WorkingDirectory = env.ExpandVariables(WorkingDirectory);
            if (expandEnvironment && result.Environment != null)
                foreach (var rec in result.Environment.Records)
                    rec.Value = env.ExpandVariables(rec.Value);
            return result;
        }

        /// <summary>
        /// A shell line that enters the working directory, sources the setup files and runs the
        /// command, stopping at the first step that fails.
        /// </summary>
        public static string BuildCommandLine(string command, string arguments, string workingDirectory, List<string> environmentSetupFiles)
        {
            var result = new StringBuilder();
            if (!string.IsNullOrEmpty(workingDirectory))
                result.Append("cd \"" + workingDirectory + "\" && ");
            foreach (var file in environmentSetupFiles ?? new List<string>())
                result.Append(". " + file + " && ");
            result.Append(JoinCommandLine(command, arguments));
            return result.ToString();
        }

        static string JoinCommandLine(string command, string arguments)
        {
            if (string.IsNullOrEmpty(command))
                return arguments ?? "";
            if (command.Contains(" ") && !command.StartsWith("\""))
                command = "\"" + command + "\"";
            if (string.IsNullOrEmpty(arguments))
                return command;
            return command + " " + arguments;
        }

        public override string ToString()
        {
            return CommandLine;
        }
    }
}

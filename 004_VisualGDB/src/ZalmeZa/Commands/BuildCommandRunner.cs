using System;
using System.Diagnostics;
using MeldeTia.Tools;

namespace ZalmeZa.Commands
{
    /// <summary>
    /// Runs a command line (already expanded) on this machine in a window of its own, so that its
    /// output stays visible, and returns without waiting for it to end.
    /// </summary>
    public class BuildCommandRunner
    {
        readonly CommandLineAction _Action;

        public BuildCommandRunner(CommandLineAction action)
        {
            _Action = action ?? throw new ArgumentNullException(nameof(action));
        }

        /// <summary>
        /// Throws when the program cannot be started; what the command does after that is not
        /// reported back.
        /// </summary>
        public void ExecuteAsynchronously()
        {
            var info = new ProcessStartInfo(_Action.Command, _Action.Arguments ?? "")
            {
                UseShellExecute = false,
                CreateNoWindow = false,
            };
            if (!string.IsNullOrEmpty(_Action.WorkingDirectory))
                info.WorkingDirectory = _Action.WorkingDirectory;
            foreach (var record in (_Action.Environment?.Records).EnsureNotNull())
                info.EnvironmentVariables[record.VariableName] = record.Value;
            Process.Start(info);
        }
    }
}

public abstract partial class ShellCommand
{
	/// <summary>
	/// The text typed into the shell to run the command.
	/// </summary>
	public abstract string CommandText { get; }

	public class ChangeDirectoryCommand : ShellCommand
	{
		readonly string m_Directory;
		readonly string m_Command;

		public ChangeDirectoryCommand(string directory, string command)
		{
			m_Directory = directory;
			m_Command = command;
		}

		public override string CommandText
		{
			// The directory is wrapped in double quotes, but the command is appended as is. The
			// command text ends with a newline.
			get { return "cd \"" + m_Directory + "\" && " + m_Command + "\n"; }
		}
	}
}

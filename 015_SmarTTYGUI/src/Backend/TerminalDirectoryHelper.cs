using ManagedLibSSH2;
using ManagedLibSSH2.Terminal;

namespace SmarTTY.GUI.Backend
{
	/// <summary>
	/// Reads the shell's current directory off a terminal's prompt.
	/// </summary>
	public static class TerminalDirectoryHelper
	{
		/// <summary>
		/// Only a line where the cursor sits at its end and the second-to-last character is $, #
		/// or > counts as a prompt; the text between the first ':' and the prompt marker is the
		/// directory ("user@box:~/src$ " gives "~/src"), and a leading "~" is replaced by the home
		/// directory, which is asked for once and cached. Null when there is no prompt or the home
		/// directory cannot be read.
		/// </summary>
		public static string TryExtractCurrentDir(TerminalEmulatorControl terminal, SSHSession session, ref string cachedHomeDir)
		{
			var model = terminal.TerminalModel;
			string line = model.GetLineText(model.CursorLine) + " ";
			int column = model.CursorColumn;
			if (column != line.Length || line.Length <= 3 || "$#>".IndexOf(line[column - 2]) == -1)
				return null;
			int colon = line.IndexOf(':');
			if (colon == -1)
				return null;
			string result = line.Substring(colon + 1, line.Length - colon - 3);
			if (result.StartsWith("~"))
			{
				if (cachedHomeDir == null)
				{
					try
					{
						var output = session.RunCommandAndGetOutput("pwd", true, null);
						cachedHomeDir = output != null && output.Count > 0 ? output[0] : null;
					}
					catch
					{
					}
				}
				if (cachedHomeDir == null)
					return null;
				result = cachedHomeDir + result.Substring(1);
			}
			return result;
		}
	}
}

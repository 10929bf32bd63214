/*
 * Finds the remote working directory of a terminal session and opens a new program instance there.
 * ResolveSessionHost reads it from a HostSession, or from status text after ": ", or from the
 * prompt line under the cursor. A leading "~" is expanded with the home directory that
 * ReadPassword gets by running pwd and caches in the caller's ref variable.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

public static class SessionLauncher
{
	public static RegistryKey GetSettingsKey()
	{
		return Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Dravidor\SmarTTY\Settings");
	}

	public static string ResolveSessionHost(TerminalEmulator target, SshConnectionInfo cm, ref string currentShellDir)
	{
		HostSession session = (object)target as HostSession;
		if (session != null)
			return session.WorkingDirectory;

		string currentPrompt = target.Emulator.StatusText;
		if (currentPrompt == null)
			return null;

		string result = null;

		int colon = currentPrompt.IndexOf(": ");
		if (colon != -1)
			result = currentPrompt.Substring(colon + 2);
		else if (target != null)
		{
			LineCursor cursor = target.Emulator.Cursor;
			string fullLine = target.Emulator.ReadLineAlreadyInBuffer(cursor.Line);
			// Only a prompt with the cursor at the end, where the second-to-last character is $, #
			// or >, is parsed; the length check keeps the index valid.
			if (fullLine != null && cursor.Column == fullLine.Length && fullLine.Length > 3 && "$#>".IndexOf(fullLine[cursor.Column - 2]) != -1)
			{
				colon = fullLine.IndexOf(":");
				if (colon != -1)
				{
					// Takes the text between the first colon and the last two characters, so
					// "user@box:/tmp$ " gives "/tmp".
					string candidatePrompt = fullLine.Substring(colon + 1, fullLine.Length - colon - 3);
					int lastSpace = candidatePrompt.LastIndexOf(' ');
					if (lastSpace != -1 && candidatePrompt.Substring(lastSpace + 1) == cm.HostName)
						candidatePrompt = "~";

					result = candidatePrompt;
				}
			}
		}


		if (result != null && result.StartsWith("~"))
		{
			ReadPassword(cm, ref currentShellDir);
			// Null here means pwd failed, so a "~" path cannot be expanded and nothing is
			// returned.
			if (currentShellDir == null)
				result = null;
			else
				result = currentShellDir + result.Substring(1);
		}

		return result;
	}

	public static void ReadPassword(SshConnectionInfo cm, ref string currentShellDir)
	{
		// Runs pwd only while the cached value is null; any failure is swallowed and leaves it
		// null.
		if (currentShellDir == null)
			try
			{
				using (ShellChannel process = cm.OpenChannel("pwd", null, ChannelOptions.Normal))
				{
					using (StreamReader reader = new StreamReader(process.y))
						currentShellDir = reader.ReadLine();
				}
			}
		catch
			{ }
	}

	public static void LaunchSshSession(string workingDirectory, string host = null)
	{
		string programFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

		string path = Path.Combine(programFolder, "SmarTTY.exe");
		// Arguments are quoted so paths or hosts with spaces stay single arguments.
		string arguments = "/ssh:" + KeyValueSplitter.Quote(workingDirectory);
		if (!string.IsNullOrEmpty(host))
			arguments += " /host:" + KeyValueSplitter.Quote(host);
		Process.Start(path, arguments);
	}
}

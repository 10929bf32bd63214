using System;
using ZalmeZa.Building;
using ZalmeZa.Commands;
using VisualGDBExtensibility;

/// <summary>
/// The machine that SambaShareManager sets shares and mounts up on, through a command runner: its
/// commands run there (as root where asked, with sudo unless the connection is root's), their
/// output goes to the action's output, its files are read and written over the same connection,
/// and questions go to the user on the GUI thread.
/// </summary>
internal class MountAction : IUserInterfaceHost
{
	readonly CommandRunner2 _Runner;
	readonly OutputLineHandler _Output;
	readonly ActionToken _Token;
	readonly bool _Interactive;

	/// <param name="interactive">Whether a progress window shows the action (errors are then
	/// shown to the user as well as written to the output).</param>
	public MountAction(CommandRunner2 runner, OutputLineHandler output, ActionToken token, bool interactive)
	{
		_Runner = runner ?? throw new ArgumentNullException(nameof(runner));
		_Output = output;
		_Token = token;
		_Interactive = interactive;
	}

	/// <summary>
	/// The text of a file on the machine; null when it cannot be read.
	/// </summary>
	public string GetText(string path)
	{
		_Token.ThrowIfAborted();
		try
		{
			return _Runner.DownloadText(path);
		}
		catch (Exception ex)
		{
			_Output?.Invoke("Cannot read " + path + ": " + ex.Message, OutputLineType.Warning);
			return null;
		}
	}

	public void SetText(string path, string text)
	{
		_Token.ThrowIfAborted();
		if (!_Runner.WriteAsciiFile(path, text))
			throw new Exception("Cannot write " + path);
	}

	/// <summary>
	/// Asks a yes/no question: 0 for yes, 1 for no.
	/// </summary>
	public int ShowChoice(string text, string caption, string details = null)
	{
		string question = details == null ? text : text + "\n" + details;
		return AppHost.Invoke(() => Dialogs2.AskYesNo(question)) ? 0 : 1;
	}

	/// <summary>
	/// Runs a command on the machine: command and arguments, in the working directory (the
	/// runner's default when null), as root when asRoot is set, its lines written to the output
	/// when showOutput is set. Returns its exit code (-1 when it could not start) and its output.
	/// </summary>
	public CommandResult2 ShowDialog(string command, string arguments, string workingDirectory = null, bool asRoot = false, bool showOutput = false, DialogOptions options = null)
	{
		_Token.ThrowIfAborted();
		var flags = CommandFlags.None;
		if (asRoot && _Runner.ConnectionKey != "root")
			flags |= CommandFlags.RequiresSudo | CommandFlags.Interactive;
		if (showOutput)
			_Output?.Invoke("$ " + command + " " + arguments, OutputLineType.Info);
		var result = _Runner.RunCommand(command, arguments, workingDirectory, options?.Environment, options?.Timeout ?? -1, flags, showOutput ? _Output : null);
		_Token.ThrowIfAborted();
		return result;
	}

	public void ShowError(string message)
	{
		_Output?.Invoke(message, OutputLineType.Error);
		if (_Interactive)
			AppHost.Invoke(() => Dialogs2.ShowError(message));
	}

	/// <summary>
	/// The action has no window of its own to mark busy: the progress window it runs under shows
	/// that it runs.
	/// </summary>
	public void SetBusy(bool busy)
	{
	}

	/// <summary>
	/// Nothing is cached between commands, so there is nothing to read again.
	/// </summary>
	public void Refresh()
	{
	}

	public MainWindowHandle MainWindow => new MainWindowHandle(IntPtr.Zero);

	/// <summary>
	/// The machine's commands run in its POSIX shell.
	/// </summary>
	public EnvironmentVariables StatusBar => EnvironmentVariables.Default;

	public _Result InvokeGUIAction<_Result>(ResultCallback2<_Result> callback) => AppHost.Invoke(() => callback());

	public void QueueGUIAction(Action action) => AppHost.BeginInvoke(action);
}

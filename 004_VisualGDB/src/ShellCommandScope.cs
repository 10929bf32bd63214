using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using VisualGDB.WPF;

/// <summary>
/// Runs a command in a terminal channel to its end as a user at the terminal would: when the
/// command asks for a password (sudo's "[sudo] password for alice: "), the user is asked for it
/// and the answer is typed into the channel. Disposing stops watching the channel.
/// </summary>
public class ShellCommandScope : IDisposable
{
	static readonly Regex PasswordPrompt = new Regex(@"password for ([^:\s]+)\s*:\s*$", RegexOptions.IgnoreCase);

	readonly ShellChannel _Channel;
	readonly string _Command;
	readonly StringBuilder _PendingOutput = new StringBuilder();
	readonly ManualResetEvent _Finished = new ManualResetEvent(false);
	readonly Decoder _Decoder = Encoding.UTF8.GetDecoder();

	public ShellCommandScope(ShellChannel channel, string command)
	{
		_Channel = channel;
		_Command = command;
		_Channel.DataReceived += OnDataReceived;
		_Channel.EofReceived += OnFinished;
		_Channel.Closed += OnFinished;
	}

	void OnDataReceived(object sender, byte[] buffer, int offset, int count, int stream)
	{
		if (count <= 0)
			return;
		var chars = new char[_Decoder.GetCharCount(buffer, offset, count)];
		_Decoder.GetChars(buffer, offset, count, chars, 0);
		lock (_PendingOutput)
			_PendingOutput.Append(chars);
	}

	void OnFinished(object sender)
	{
		_Finished.Set();
	}

	/// <summary>
	/// Waits until the command has ended (its channel reached EOF or closed). A password prompt
	/// that the user cancels throws OperationCanceledException.
	/// </summary>
	public void Run()
	{
		_Channel.IsOpen = true;
		while (!_Finished.WaitOne(100))
		{
			string user = null;
			lock (_PendingOutput)
			{
				var match = PasswordPrompt.Match(_PendingOutput.ToString());
				if (match.Success)
				{
					user = match.Groups[1].Value;
					_PendingOutput.Clear();
				}
			}

			if (user == null)
				continue;

			string password = null;
			var account = new VisualTTY.SSHConnectionSettings { UserName = user, HostName = _Channel._transport.RemoteAddress };
			if (!AppHost.Invoke(() => PasswordRequestWindow.AskForPassword(account, ref password, false, null)))
				throw new OperationCanceledException("No password given for " + _Command);

			var bytes = Encoding.UTF8.GetBytes(password + "\n");
			_Channel.k1.Write(bytes, 0, bytes.Length);
		}
	}

	public void Dispose()
	{
		_Channel.DataReceived -= OnDataReceived;
		_Channel.EofReceived -= OnFinished;
		_Channel.Closed -= OnFinished;
	}
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

/// <summary>
/// A command run on its own SSH channel (ShellChannel opened with the command line and no
/// terminal), seen as an IRemoteFileSource: Accept reads the channel's output to its end, then
/// Lines holds the output lines, Output the error output and ExitCode the command's exit code.
/// </summary>
public class ChannelFileSource : IRemoteFileSource
{
	readonly ShellChannel _Channel;
	readonly List<string> _Lines = new List<string>();
	readonly ManualResetEvent _Done = new ManualResetEvent(false);
	string _Errors = "";
	int _ExitCode = -1;
	Thread _Reader;

	public ChannelFileSource(ShellChannel channel)
	{
		_Channel = channel ?? throw new ArgumentNullException("channel");
	}

	public int ExitCode => _ExitCode;

	public List<string> Lines => _Lines;

	public string Output => _Errors;

	/// <summary>
	/// The first call starts reading the channel on a thread of its own; each call waits for that
	/// reader to reach the end of the output (timeout in milliseconds, -1: none).
	/// </summary>
	public bool Accept(int timeout)
	{
		lock (_Lines)
		{
			if (_Reader == null)
			{
				_Reader = new Thread(ReadToEnd) { IsBackground = true, Name = "SSH channel command" };
				_Reader.Start();
			}
		}
		return _Done.WaitOne(timeout);
	}

	void ReadToEnd()
	{
		try
		{
			string output = ReadStream(_Channel.y);
			_Errors = ReadStream(_Channel.l);
			_Channel.Close();
			_ExitCode = _Channel.Available;
			foreach (var line in output.Split('\n'))
				_Lines.Add(line.TrimEnd('\r'));
			// The text ends with a newline, which gives no line of its own.
			if (_Lines.Count > 0 && _Lines[_Lines.Count - 1] == "")
				_Lines.RemoveAt(_Lines.Count - 1);
		}
		catch (Exception ex)
		{
			_Errors = ex.Message;
		}
		finally
		{
			_Done.Set();
		}
	}

	static string ReadStream(Stream stream)
	{
		using (var reader = new StreamReader(stream, Encoding.UTF8, false, 4096, true))
			return reader.ReadToEnd();
	}

	/// <summary>
	/// Sends one line to the command's input.
	/// </summary>
	public void Append(string line)
	{
		var bytes = Encoding.UTF8.GetBytes(line + "\n");
		_Channel.k1.Write(bytes, 0, bytes.Length);
	}

	public void Dispose()
	{
		_Channel.Dispose();
		_Done.Close();
	}
}

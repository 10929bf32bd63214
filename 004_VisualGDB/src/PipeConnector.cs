using System;
using System.IO;
using System.IO.Pipes;

/// <summary>
/// Opens connections to named pipes that other processes serve.
/// </summary>
public static class PipeConnector
{
	const string PipePrefix = @"\\.\pipe\";

	/// <summary>
	/// Connects to the pipe of this machine with the given name (with or without the \\.\pipe\
	/// prefix); throws a TimeoutException when no server accepts within timeoutMs.
	/// </summary>
	public static PipeConnection OpenClientPipe(string name, FileAccess access, int timeoutMs)
	{
		if (name.StartsWith(PipePrefix, StringComparison.OrdinalIgnoreCase))
			name = name.Substring(PipePrefix.Length);

		PipeDirection direction;
		switch (access)
		{
			case FileAccess.Read:
				direction = PipeDirection.In;
				break;
			case FileAccess.Write:
				direction = PipeDirection.Out;
				break;
			default:
				direction = PipeDirection.InOut;
				break;
		}

		var pipe = new NamedPipeClientStream(".", name, direction, PipeOptions.None);
		try
		{
			pipe.Connect(timeoutMs);
		}
		catch
		{
			pipe.Dispose();
			throw;
		}
		return new PipeConnection(pipe);
	}
}

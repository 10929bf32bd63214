using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using ZalmeZa.Commands;

/// <summary>
/// A CMake server (cmake -E server) run on this computer: CMake listens on a named pipe of its
/// own, the session connects to it and exchanges the protocol's lines over it; CMake's own
/// output and its end are raised as events.
/// </summary>
public class LocalCMakeServerSession : ConnectionBase, ILineListener
{
	readonly CommandLineAction cmakeAction;
	readonly string pipeName = "cmake-server-" + Guid.NewGuid().ToString();
	CommandRunner2 runner;
	CommandChannel cmakeSession;
	NamedPipeClientStream pipe;
	StreamReader reader;
	StreamWriter writer;
	bool isShuttingDown, cmakeExited;

	public event CMakeOutputHandler OutputReceived;
	public event Action<Exception> ErrorOccurred;

	public LocalCMakeServerSession(string command, ModifiedEnvirionment env)
	{
		cmakeAction = new CommandLineAction() { Command = command, Arguments = "-E server --experimental --pipe=\\\\.\\pipe\\" + pipeName, Environment = env };
	}

	public void Connect()
	{
		runner = CommandRunner2.CreateLocal();
		cmakeSession = runner.StartProcessFromAction(this, cmakeAction);
		pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
		DateTime started = DateTime.Now;
		// CMake creates the pipe shortly after it starts; the connection is retried until then.
		for (; ; )
		{
			try
			{
				pipe.Connect(500);
				break;
			}
			catch (TimeoutException)
			{
				if (isShuttingDown || cmakeExited || (DateTime.Now - started).TotalSeconds > 10)
					throw new Exception("CMake did not open its server pipe");
			}
		}
		reader = new StreamReader(pipe);
		writer = new StreamWriter(pipe) { AutoFlush = true, NewLine = "\n" };
	}

	public string ReadLine()
	{
		if (isShuttingDown || reader == null)
			return null;
		try
		{
			return reader.ReadLine();
		}
		catch (IOException)
		{
			return null;
		}
		catch (ObjectDisposedException)
		{
			return null;
		}
	}

	public void SendLine(string msg)
	{
		writer.WriteLine(msg);
	}

	public void Shutdown()
	{
		isShuttingDown = true;
		cmakeSession?.Interrupt();
		pipe?.Dispose();
	}

	public void Dispose()
	{
		Shutdown();
		cmakeSession?.Dispose();
		runner?.Dispose();
	}

	public void LineReceived(CommandChannel session, SwitchState outputType, string msg)
	{
		OutputReceived?.Invoke(msg, outputType == SwitchState.Off, null);
	}

	public void SessionTerminated(CommandChannel session, int? exitCode)
	{
		cmakeExited = true;
		if (!isShuttingDown)
			ErrorOccurred?.Invoke(new Exception("CMake exited with code " + exitCode));
		isShuttingDown = true;
		pipe?.Dispose();
	}
}

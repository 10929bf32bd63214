/*
 * Starts a CMake server in pipe mode through channels a subclass supplies, then links to its Unix
 * socket through socat and exposes that link as a stream of lines. Connect must run first: it
 * starts cmake, polls for the socket path, checks for socat, then opens the socat channel. Lines
 * from socat are queued and signalled to ReadLine, while cmake's own output goes to
 * OutputReceived. Shutdown, or either channel ending, sets isShuttingDown and releases the
 * semaphore, so a blocked ReadLine returns null.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ZalmeZa.Commands;
using VisualGDBExtensibility;

public abstract class CMakeServerSession : ConnectionBase, IDisposable, ILineListener
{
	protected abstract bool RunCommandSucceeds(string command, string arguments);
	internal abstract CommandChannel StartChannel(CommandLineAction action);
	private string unixSocketPath;
	private CommandChannel clientSession, cmakeSession;
	private CommandLineAction cmakeAction;
	private bool isShuttingDown;
	/// <summary>
	/// The semaphore count tracks queued lines plus any releases made for shutdown.
	/// </summary>
	private Queue<string> messages=new Queue<string>();
	private Semaphore messageSignal=new Semaphore(0, int.MaxValue);
	public event CMakeOutputHandler OutputReceived;
	public event Action<Exception> ErrorOccurred;

	public CMakeServerSession(string command, ZalmeZa.Commands.ModifiedEnvirionment env, string scriptFolderPath)
	{
		// A new GUID per session keeps each socket path distinct inside the shared folder.
		unixSocketPath=scriptFolderPath+"/cmake_fifo_"+Guid.NewGuid().ToString();
		cmakeAction=new CommandLineAction() { Command=command, Arguments= "-E server --experimental --pipe=" + unixSocketPath, Environment= env };
	}

	public void Connect()
	{
		cmakeSession=StartChannel(cmakeAction);
		DateTime started=DateTime.Now;
		// Checks every 500 ms and stops on the first hit, after about 3 seconds, or on shutdown;
		// the code continues in every case.
		while ((DateTime.Now-started).TotalSeconds<3 && !isShuttingDown)	//Wait for the server to create the socket.
		{
			if (RunCommandSucceeds("test", "-e \"" + unixSocketPath + "\"")) break;
			Thread.Sleep(500);
		}
		if (!RunCommandSucceeds("which", "socat")) throw new Exception("Failed to create a Unix domain socket. Please install 'socat' on your Linux machine via 'sudo apt-get install socat' or 'yum install socat'");
		// The "-" address joins socat's stdin and stdout to the socket, so SendLine reaches the
		// server and its replies return through LineReceived.
		clientSession=StartChannel(new CommandLineAction() { Command="socat", Arguments= "- \"UNIX-CONNECT:" + unixSocketPath + "\"" });		
	}

	public void Shutdown()
	{
		isShuttingDown=true;
		messageSignal.Release();
		if (cmakeSession!=null) cmakeSession.Interrupt();
		if (clientSession!=null) clientSession.Interrupt();
	}

	public virtual void Dispose()
	{
		Shutdown();
		if (cmakeSession!=null) cmakeSession.Dispose();
		if (clientSession!=null) clientSession.Dispose();
	}

	public string ReadLine()
	{
		if (isShuttingDown) return null;
		messageSignal.WaitOne();
		// The wake-up may come from a shutdown release rather than a message, so the flag is
		// checked again before dequeuing.
		if (isShuttingDown) return null;
		lock (messages) {return messages.Dequeue();}
	}

	public void SendLine(string msg)
	{
		// clientSession is set only by Connect.
		clientSession.SendLine(msg);
	}
	#region ILineListener Members

	public void LineReceived(CommandChannel session, SwitchState outputType, string msg)
	{
		if (session==clientSession)
		{
			lock (messages) {messages.Enqueue(msg);}
			messageSignal.Release();
		}
		else
		{
			if (OutputReceived!=null) OutputReceived(msg, outputType==SwitchState.Off, null);
		}		
	}

	public void SessionTerminated(CommandChannel session, int? exitCode)
	{
		// Raised only for an exit that Shutdown did not cause; the message says which channel
		// exited.
		if (!isShuttingDown && ErrorOccurred!=null) ErrorOccurred(new Exception((object.ReferenceEquals(session, clientSession) ? "CMake pipe client" : "CMake")+" exited with code "+exitCode));
		isShuttingDown=true;
		messageSignal.Release();
	}

	#endregion
}

#region Implementations of CMakeServerSession

public class RemoteCMakeServerSession : CMakeServerSession
{
	private CommandRunner2 ssh;
	public RemoteCMakeServerSession(ZalmeZa.Commands.RemoteHostSettings settings, string command, ZalmeZa.Commands.ModifiedEnvirionment env) : this(AppHost.ActionRunner.Connections.Connect(settings, ConnectionMode.Command, null), command, env) {}
	/// <summary>
	/// The runner's working directory holds the socket file.
	/// </summary>
	public RemoteCMakeServerSession(CommandRunner2 ssh, string command, ZalmeZa.Commands.ModifiedEnvirionment env) : base(command, env, ssh.WorkingDirectory)
	{
		this.ssh=ssh;
	}
	protected override bool RunCommandSucceeds(string command, string arguments)
	{			
		return ssh.RunCommand(command, arguments, null, null, -1, CommandFlags.None, null).Success;
	}
	internal override CommandChannel StartChannel(CommandLineAction action)
	{
		return ssh.StartProcessFromAction(this, action, CommandFlags.DoNotUseCmdExe | CommandFlags.ForceConnectionSharing);
	}
	public override void Dispose()
	{
		// The base dispose closes both channels before the connection they run on is disposed.
		base.Dispose();
		ssh.Dispose();
	}
}
#endregion

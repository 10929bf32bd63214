/*
 * Reads and writes memory of a running process through a helper agent built from
 * LiveMemoryAgent.c, which is started with the target PID and spoken to over a line-based text
 * protocol. Start (via Restart) must run first: it finds the PID, builds and launches the agent,
 * and stores an AgentSession whose line listener receives the agent's output.
 * RunMultipleIORequests sends one numbered command per request under a lock on that session,
 * installs a ReplyParser as its active reply, and blocks until the listener has fed the parser a
 * line for every request. ReadMemory and WriteMemory wrap single-request batches.
 */
using System.Linq;

public class LiveMemoryAgent : BSPEngine.ILiveMemoryEvaluator3
{
	/// <summary>
	/// Null when built through the public constructor, which makes Restart compile the agent with
	/// gcc through remoteCommand instead of BuildExecutable.
	/// </summary>
	readonly PathSegments generalDebugger;
	readonly GdbSession2 session;
	readonly CommandRunner2 remoteCommand;
	readonly bool sudo;
	/// <summary>
	/// Zero from the internal constructor, so Restart then takes the PID from the gdb session.
	/// </summary>
	readonly int pid;

	AgentSession currentSession;
	BSPEngine.LiveMemoryLineHandler lineTransferred;
	/// <summary>
	/// Sequence number for agent commands. It is never reset, so each batch uses a fresh index
	/// range that ReplyParser checks replies against.
	/// </summary>
	int queryCounter;
	const string AgentName = "LiveMemoryAgent_v1";
	readonly int[] supportedAccessSizes = new int[] { -1 };

	internal LiveMemoryAgent(PathSegments debugger, GdbSession2 session, CommandRunner2 remoteCommand, bool sudo)
	{
		this.generalDebugger = debugger;
		this.session = session;
		this.remoteCommand = remoteCommand;
		this.sudo = sudo;
	}

	public LiveMemoryAgent(CommandRunner2 remoteCommand, bool sudo, int pid)
		: this(null, null, remoteCommand, sudo)
	{
		this.pid = pid;
	}

	public int[] SupportedAccessSizes => supportedAccessSizes;

	public event BSPEngine.LiveMemoryLineHandler LineTransferred
	{
		// Lock-free subscribe: retries the CompareExchange until no other thread changed the
		// handler in between; remove works the same way.
		add
		{
			BSPEngine.LiveMemoryLineHandler oldValue, original;
			do
			{
				oldValue = this.lineTransferred;
				BSPEngine.LiveMemoryLineHandler newValue = (BSPEngine.LiveMemoryLineHandler)System.Delegate.Combine(oldValue, value);
				original = System.Threading.Interlocked.CompareExchange(ref this.lineTransferred, newValue, oldValue);
			} while (original != oldValue);
		}

		remove
		{
			BSPEngine.LiveMemoryLineHandler oldValue, original;
			do
			{
				oldValue = this.lineTransferred;
				BSPEngine.LiveMemoryLineHandler newValue = (BSPEngine.LiveMemoryLineHandler)System.Delegate.Remove(oldValue, value);
				original = System.Threading.Interlocked.CompareExchange(ref this.lineTransferred, newValue, oldValue);
			} while (original != oldValue);
		}
	}

	public void Dispose()
	{
		if (currentSession != null)
			currentSession.Dispose();
	}

	public byte[] ReadMemory(ulong address, int byteCount)
	{
		var requests = new BSPEngine.AlignedIORequest[] { new BSPEngine.AlignedIORequest() { Address = address, WordSize = 1, WordCount = (uint)byteCount, Buffer = new byte[byteCount], Direction = BSPEngine.LiveMemoryIODirection.Read } };
		if (!RunMultipleIORequests(requests))
			throw new System.Exception(string.Format("Failed to read memory at {0:x8}", address));

		// A request the agent rejected completes with 0 bytes, so a failed read that did not trip
		// TryGetError still ends up here.
		if (requests[0].BytesDone != byteCount)
			throw new System.Exception(string.Format("Failed to read memory at {0:x8}", address));

		return requests[0].Buffer;

	}

	public void Start()
	{
		Restart(null);
	}

	public bool TryCauseBreak()
	{
		return false;
	}

	public void WriteMemory(ulong address, byte[] buffer, int offset, int byteCount)
	{
		// BufferOffset lets the caller write a slice from the middle of its own buffer.
		var requests = new BSPEngine.AlignedIORequest[] { new BSPEngine.AlignedIORequest() { Address = address, WordSize = 1, WordCount = (uint)byteCount, Buffer = buffer, Direction = BSPEngine.LiveMemoryIODirection.Write, BufferOffset = offset } };
		if (!RunMultipleIORequests(requests))
			throw new System.Exception(string.Format("Failed to read memory at {0:x8}", address));

		if (requests[0].BytesDone != byteCount)
			throw new System.Exception(string.Format("Failed to write memory at {0:x8}", address));
	}

	public bool RunMultipleIORequests(BSPEngine.AlignedIORequest[] requests)
	{
		// Exited or failed sessions throw a restartable exception, so the caller can call Restart
		// rather than give up.
		var session = this.currentSession ?? throw new System.Exception("Live memory agent was not started");
		if (session.HasExited)
			throw new BSPEngine.RestartableLiveMemoryException("Live memory agent has exited", null);
		if (session.HasFailed)
			throw new BSPEngine.RestartableLiveMemoryException("Live memory agent reported inconsistent data", null);

		// Serializes batches. AgentSession.Close locks the same object, so its "q" line cannot
		// interleave with a batch's commands.
		lock (session)
		{
			var s = new ReplyParser(queryCounter, requests);

			// Installed and reset before any command is sent, so a fast reply is neither lost nor
			// given to a stale parser.
			session.ActiveReply = s;
			session.ReplyReceived.Reset();

			foreach (var r in requests)
			{
				char actual = (r.Direction == BSPEngine.LiveMemoryIODirection.Write) ? 'w' : 'r';
				System.Text.StringBuilder bytes = null;
				if (actual == 'w')
				{
					bytes = new System.Text.StringBuilder();
					for (int i = 0; i < r.ByteCount; i++)
						bytes.Append(string.Format(" {0:x2}", r.Buffer[r.BufferOffset + i]));
				}

				// Index and byte count are decimal, the address is hex. For example, counter 7
				// reading 16 bytes at 0x1000 sends "r7 1000 16", and writing bytes 0xAB 0x01 there
				// with counter 8 sends "w8 1000 2 ab 01".
				session.Channel.SendLine(string.Format("{0}{1} {2:x} {3}{4}", actual, queryCounter++, r.Address, r.ByteCount, bytes));
			}

			// Waits up to 5 seconds for the listener to see a line for every request.
			if (!session.ReplyReceived.WaitOne(5000))
				throw new System.TimeoutException("Timed out waiting for live memory reader");

			// An error is raised only when every request failed with one error ID. EPERM carries
			// an ElevationMarker, which Restart reads as its reason to run the agent as superuser.
			if (s.TryGetError(out var e))
			{
				if (e == "EPERM")
					throw new BSPEngine.RestartableLiveMemoryException(@"Failed to read memory. Try running live memory agent with sudo.", new ElevationMarker());

				throw new System.Exception("Failed to read memory: " + e);
			}
		}

		return true;
	}

	public void Restart(object reason)
	{
		ActionDisposable.DisposeAndClear(ref currentSession);

		// PID order: the explicit PID, then the gdb session's process ID, then the first thread's
		// PID, then getpid() called inside the debuggee.
		int pid = this.pid;
		if (pid <= 0)
			pid = session.ProcessId;

		if (pid <= 0)
		{
			using (session.TryAcquireSession(false))
			{
				var threads = session.GetThreadIds();

				pid = threads?.FirstOrDefault().Pid ?? 0;
				if (pid <= 0 && session.TryEvaluateAddress("((int (*)())getpid)()", out var isPID, -1, -1))
					pid = (int)isPID;
			}
		}

		if (pid <= 0)
			throw new System.Exception("Could not determine the PID of the debugged process. Try calling the getpid() function from the application to make it visible to gdb.");

		string executable;
		if (generalDebugger != null)
			executable = BuildHelper2.BuildExecutable(generalDebugger, AgentName, "LiveMemoryAgent.c", "-ggdb -O3", false);
		else
			executable = BuildHelper2.CompileSource(remoteCommand, AppHost.GetHelperFilePath("LiveMemoryAgent.c"), remoteCommand.WorkingDirectory + "/" + AgentName, "-ggdb -O3", new ZalmeZa.Commands.CommandLineAction { Command = "gcc" });

		var agentSession = new AgentSession();

		var options = VisualGDBExtensibility.CommandFlags.None;
		// Superuser is requested when configured, or when the restart was caused by an EPERM
		// failure.
		if (sudo || reason is ElevationMarker)
			options |= VisualGDBExtensibility.CommandFlags.AsSuperuser;

		// For a local host on a non-primary platform, the agent runs directly with line framing,
		// feeding agentSession; otherwise remoteCommand starts it.
		if (remoteCommand.IsLocal && !Platform2.IsPrimaryPlatform)
		{
			var r = new RunOptions(executable, $"{pid}", null, null, agentSession, null, RunOptions.OutputFraming.Lines, null, new NoOpProcessProbe());
			r.Start();
			agentSession.Channel = r;
		}
		else
			agentSession.Channel = remoteCommand.StartProcess(agentSession, executable, $"{pid}", null, null, options);

		// Stored only after the process starts. The old session was disposed at the top, so a
		// failure here leaves none and later I/O reports "not started".
		this.currentSession = agentSession;
	}

	class AgentSession : ILineListener, System.IDisposable
	{
		public CommandChannel Channel;

		bool exited, errorReceived;
		string version;
		public readonly System.Threading.ManualResetEvent ReplyReceived = new System.Threading.ManualResetEvent(false);

		public bool HasExited { get => exited; private set => exited = value; }
		public bool HasFailed { get => errorReceived; private set => errorReceived = value; }
		public ReplyParser ActiveReply { get; set; }

		void Close()
		{
			lock (this)
				Channel.SendLine("q");

			Channel.Dispose();
		}

		public void Dispose()
		{
			Close();
		}

		public void LineReceived(CommandChannel process, SwitchState flags, string line)
		{
			// The agent's startup line carries its version after the 8-character "+init,v="
			// prefix; it is not fed to the parser.
			if (line.StartsWith("+init,v="))
				version = line.Substring(8);
			else if (!string.IsNullOrEmpty(line))
			{
				try
				{
					// Any parse failure marks the session failed, so later batches throw a
					// restartable exception instead of trusting the agent.
					ActiveReply.ProcessLine(line);

					if (ActiveReply.IsComplete)
						ReplyReceived.Set();
				}
				catch (System.Exception ex)
				{
					Diagnostics2.Log.Error(ex, "received unexpected line from live memory reader");
					HasFailed = true;
				}
			}
		}

		public void SessionTerminated(CommandChannel process, int? exitCode)
		{
			HasExited = true;
		}
	}

	class ReplyParser
	{
		/// <summary>
		/// First command index of the batch; reply indices are taken relative to it.
		/// </summary>
		readonly int minimumIndex;
		int completedRequests;
		readonly BSPEngine.AlignedIORequest[] requests;
		System.Collections.Generic.HashSet<string> permissionErrors;
		int permissionErrorCount;

		public ReplyParser(int minimumIndex, BSPEngine.AlignedIORequest[] requests)
		{
			this.minimumIndex = minimumIndex;
			this.requests = requests;
		}

		public bool IsComplete => completedRequests >= this.requests.Length;

		/// <summary>
		/// Reply lines start with "index:". A '-' after the colon marks an error ID, a write reply
		/// holds a count, and a read reply holds "count:hexbytes". For example, "7:4:0a0b0c0d" with
		/// minimumIndex 7 fills slot 0 with four bytes and completes it with 4 / WordSize words.
		/// </summary>
		public void ProcessLine(string line)
		{
			int colon = line.IndexOf(':');
			if (colon < 0 || !int.TryParse(line.Substring(0, colon), out var requestIndex) || requestIndex < minimumIndex || requestIndex >= (minimumIndex + this.requests.Length))
				throw new System.Exception("Invalid output:" + line);

			requestIndex -= minimumIndex;

			if (colon < line.Length - 1 && line[colon + 1] == '-')
			{
				string errorID = line.Substring(colon + 2);
				(this.permissionErrors ?? (this.permissionErrors = new System.Collections.Generic.HashSet<string>())).Add(errorID);
				permissionErrorCount++;
				requests[requestIndex].Complete(0, "Failed to access memory: error " + errorID);
			}
			else if (requests[requestIndex].Direction == BSPEngine.LiveMemoryIODirection.Write)
			{
				if (!uint.TryParse(line.Substring(colon + 1), out var totalWords))
					throw new System.Exception("Invalid output:" + line);

				// The agent reports a count that is divided by WordSize into words, which is 1 for
				// the wrappers above.
				requests[requestIndex].Complete(totalWords / requests[requestIndex].WordSize, null);
			}
			else
			{
				int colon2 = line.IndexOf(':', colon + 1);
				if (colon2 < 0 || !uint.TryParse(line.Substring(colon + 1, colon2 - colon - 1), out var byteCount))
					throw new System.Exception("Invalid output:" + line);

				for (uint j = 0; j < byteCount; j++)
					requests[requestIndex].Buffer[requests[requestIndex].BufferOffset + j] = byte.Parse(line.Substring(colon2 + 1 + 2 * (int)j, 2), System.Globalization.NumberStyles.AllowHexSpecifier);

				requests[requestIndex].Complete(byteCount / requests[requestIndex].WordSize, null);
			}

			// Counts reply lines rather than distinct indices; IsComplete turns true once the
			// count reaches the number of requests.
			completedRequests++;
		}

		public bool TryGetError(out string error)
		{
			error = this.permissionErrors?.FirstOrDefault();
			// For example, two requests both answered "-EPERM" give a count of 2 equal to 2
			// completed with one distinct ID, so EPERM is returned. One success and one EPERM give
			// false.
			return permissionErrorCount == completedRequests && this.permissionErrors?.Count == 1;
		}
	}

	class ElevationMarker
	{

	}
}

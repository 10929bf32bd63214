using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

/// <summary>
/// The client side of a debug adapter protocol session: sends requests over the transport and
/// waits for their responses, and hands the adapter's events to OnEvent. A background thread
/// reads the messages; the events are raised on another one, so that a handler may send requests.
/// </summary>
public class DebugSession2 : IDisposable
{
	static readonly JsonSerializer ArgumentSerializer = JsonSerializer.Create(new JsonSerializerSettings
	{
		ContractResolver = new CamelCasePropertyNamesContractResolver(),
		NullValueHandling = NullValueHandling.Ignore,
	});

	readonly HeaderBasedMessageTransport m_Transport;
	readonly bool m_LogTraffic;
	readonly Dictionary<int, PendingRequest> m_PendingRequests = new Dictionary<int, PendingRequest>();
	readonly BlockingCollection<dap_Event> m_Events = new BlockingCollection<dap_Event>();
	readonly ManualResetEvent m_Initialized = new ManualResetEvent(false);
	readonly ManualResetEvent m_Closed = new ManualResetEvent(false);
	int m_LastSequence;
	bool m_ConnectionClosed, m_Disposed;
	bool m_ConfigurationDone;
	int? m_LastStoppedThread;

	/// <summary>
	/// Raised on the event thread for each event, in the order the adapter sent them.
	/// </summary>
	public event Action<dap_Event> OnEvent;

	class PendingRequest
	{
		public readonly ManualResetEvent Done = new ManualResetEvent(false);
		public JObject Response;
	}

	/// <param name="logTraffic">Also write every message sent and received to the transport's log.</param>
	public DebugSession2(HeaderBasedMessageTransport transport, bool logTraffic)
	{
		m_Transport = transport ?? throw new ArgumentNullException(nameof(transport));
		m_LogTraffic = logTraffic;
		new Thread(ReadMessages) { IsBackground = true, Name = "DAP reader" }.Start();
		new Thread(RaiseEvents) { IsBackground = true, Name = "DAP events" }.Start();
	}

	/// <summary>
	/// Sends the "initialize" request; with waitForInitializedEvent, also waits until the adapter
	/// says that it accepts the configuration requests (breakpoints).
	/// </summary>
	public void InitializeSessionAndReturnProjectPath(DapRequestArguments.ConfigurationArguments args, bool waitForInitializedEvent)
	{
		// The caller fills Locale with the client's ID and WorkingDirectory with the path format.
		var arguments = new JObject
		{
			["clientID"] = args.Locale,
			["clientName"] = args.ClientName,
			["adapterID"] = args.AdapterId,
			["pathFormat"] = args.WorkingDirectory,
			["linesStartAt1"] = true,
			["columnsStartAt1"] = true,
		};
		SendRequest("initialize", arguments);
		if (waitForInitializedEvent && WaitHandle.WaitAny(new WaitHandle[] { m_Initialized, m_Closed }) != 0)
			throw new Exception("The debug adapter closed the connection during initialization");
	}

	/// <summary>
	/// Resumes the program: null continues it (the first time, it ends the configuration phase,
	/// which lets the program start); a step request steps the given thread.
	/// </summary>
	public void ExecuteCommand(DebugFlow command, bool waitForResponse)
	{
		if (command == null)
		{
			if (!m_ConfigurationDone)
			{
				SendRequest("configurationDone", null, waitForResponse);
				m_ConfigurationDone = true;
			}
			else
				SendRequest("continue", new JObject { ["threadId"] = m_LastStoppedThread ?? 0 }, waitForResponse);
		}
		else if (command is DebugFlow.ContinueRequest cont)
			SendRequest(cont.IsReverse ? "reverseContinue" : "continue", ThreadArguments(cont.ThreadId, cont.IsAllThreads.HasValue ? !cont.IsAllThreads : null, null), waitForResponse);
		else if (command is DebugFlow.StepRequest step)
		{
			string name;
			switch (step.Kind)
			{
				case DebugFlow.StepKind.Over:
					name = step.IsForward == false ? "stepBack" : "next";
					break;
				case DebugFlow.StepKind.Into:
					name = "stepIn";
					break;
				case DebugFlow.StepKind.Out2:
					name = "stepOut";
					break;
				default:
					name = "continue";
					break;
			}
			string granularity = null;
			if (step.Mode.HasValue && name != "continue")
				granularity = step.Mode.Value.ToString().ToLowerInvariant();
			SendRequest(name, ThreadArguments(step.ThreadId, null, granularity), waitForResponse);
		}
		else
			throw new ArgumentException("Unsupported debug command: " + command);
	}

	static JObject ThreadArguments(int threadId, bool? singleThread, string granularity)
	{
		var result = new JObject { ["threadId"] = threadId };
		if (singleThread.HasValue)
			result["singleThread"] = singleThread.Value;
		if (granularity != null)
			result["granularity"] = granularity;
		return result;
	}

	public DapResponseBodies.SetBreakpointsResponseBody SetBreakpoints(DapRequestArguments.SetBreakpointsArguments args)
		=> ToBody<DapResponseBodies.SetBreakpointsResponseBody>(SendRequest("setBreakpoints", ToArguments(args)));

	public DapResponseBodies.ThreadInfo[] QueryThreads()
		=> (SendRequest("threads", null)?["threads"] as JArray)?.ToObject<DapResponseBodies.ThreadInfo[]>() ?? new DapResponseBodies.ThreadInfo[0];

	/// <summary>
	/// ThreadIdOverride is sent as the first frame to return and ThreadIdHint as the number of
	/// frames (all of them when null).
	/// </summary>
	public DapResponseBodies.StackTraceResponseBody QueryStackTrace(DapRequestArguments.ThreadReference args)
	{
		var arguments = new JObject { ["threadId"] = args.ThreadId };
		if (args.ThreadIdOverride.HasValue)
			arguments["startFrame"] = args.ThreadIdOverride.Value;
		if (args.ThreadIdHint.HasValue)
			arguments["levels"] = args.ThreadIdHint.Value;
		return ToBody<DapResponseBodies.StackTraceResponseBody>(SendRequest("stackTrace", arguments));
	}

	public DapResponseBodies.EvaluateResponseBody EvaluateExpression(DapRequestArguments.EvaluateArguments args)
		=> ToBody<DapResponseBodies.EvaluateResponseBody>(SendRequest("evaluate", ToArguments(args)));

	public DapResponseBodies.VariablesResponseBody QueryVariables(DapRequestArguments.VariablesArguments args)
		=> ToBody<DapResponseBodies.VariablesResponseBody>(SendRequest("variables", ToArguments(args)));

	/// <summary>
	/// Steps over one line in the given thread (the thread that stopped last when none is given).
	/// </summary>
	public void StepOver(DapRequestArguments.ThreadArguments args, bool waitForResponse)
	{
		var arguments = new JObject();
		int? thread = args.ThreadId ?? m_LastStoppedThread;
		if (thread.HasValue)
			arguments["threadId"] = thread.Value;
		SendRequest("next", arguments, waitForResponse);
	}

	/// <summary>
	/// Asks the adapter to stop the given thread; a stopped event follows.
	/// </summary>
	public void Pause(int threadId, bool waitForResponse)
		=> SendRequest("pause", new JObject { ["threadId"] = threadId }, waitForResponse);

	/// <summary>
	/// Asks the adapter to end the debugged program.
	/// </summary>
	public void Terminate(DapRequestArguments.RestartArguments args, bool ignoreErrors)
		=> SendRequest("terminate", ToArguments(args), true, ignoreErrors);

	public void Disconnect(DapRequestArguments.DisconnectArguments args, bool ignoreErrors)
		=> SendRequest("disconnect", ToArguments(args), true, ignoreErrors);

	static JObject ToArguments(object args) => JObject.FromObject(args, ArgumentSerializer);

	static T ToBody<T>(JObject body) => body == null ? default(T) : body.ToObject<T>();

	/// <summary>
	/// Sends a request and, when asked, waits for its response and returns the body of it. A
	/// failed response throws with the adapter's message unless ignoreErrors is set.
	/// </summary>
	JObject SendRequest(string command, JObject arguments, bool waitForResponse = true, bool ignoreErrors = false)
	{
		int seq = Interlocked.Increment(ref m_LastSequence);
		var message = new JObject { ["seq"] = seq, ["type"] = "request", ["command"] = command };
		if (arguments != null)
			message["arguments"] = arguments;

		PendingRequest pending = null;
		if (waitForResponse)
		{
			pending = new PendingRequest();
			lock (m_PendingRequests)
			{
				if (m_ConnectionClosed)
					throw new Exception("The debug adapter connection is closed");
				m_PendingRequests[seq] = pending;
			}
		}

		if (m_LogTraffic)
			m_Transport.Log?.AppendLine("--> " + message.ToString(Formatting.None));
		m_Transport.WriteMessage(message);
		if (pending == null)
			return null;

		pending.Done.WaitOne();
		JObject response = pending.Response;
		if (response == null)
			throw new Exception("The debug adapter closed the connection before answering '" + command + "'");
		if (!(bool)response["success"] && !ignoreErrors)
			throw new Exception(string.Format("The debug adapter failed '{0}': {1}", command, (string)response["message"] ?? "unknown error"));
		return response["body"] as JObject;
	}

	void ReadMessages()
	{
		try
		{
			JObject message;
			while ((message = m_Transport.ReadMessage()) != null)
			{
				if (m_LogTraffic)
					m_Transport.Log?.AppendLine("<-- " + message.ToString(Formatting.None));

				switch ((string)message["type"])
				{
					case "response":
						PendingRequest pending;
						lock (m_PendingRequests)
						{
							int seq = (int?)message["request_seq"] ?? 0;
							if (m_PendingRequests.TryGetValue(seq, out pending))
								m_PendingRequests.Remove(seq);
						}
						if (pending != null)
						{
							pending.Response = message;
							pending.Done.Set();
						}
						break;
					case "event":
						var ev = dap_Event.FromMessage(message);
						if (ev.@event == "initialized")
							m_Initialized.Set();
						else if (ev is dap_Event.dap_OnStopped stopped && stopped.ThreadID.HasValue)
							m_LastStoppedThread = stopped.ThreadID;
						else if (ev.@event == "output" && ev.body["output"] != null)
							m_Transport.Log?.AppendLine(((string)ev.body["output"]).TrimEnd('\r', '\n'));
						m_Events.Add(ev);
						break;
				}
			}
		}
		catch (Exception ex)
		{
			if (!m_Disposed)
				Diagnostics2.Log.Error(ex, "failed to read from the debug adapter");
		}
		finally
		{
			List<PendingRequest> abandoned;
			lock (m_PendingRequests)
			{
				m_ConnectionClosed = true;
				abandoned = new List<PendingRequest>(m_PendingRequests.Values);
				m_PendingRequests.Clear();
			}
			// Requests still waiting get no response and fail.
			foreach (var pending in abandoned)
				pending.Done.Set();
			m_Closed.Set();
			m_Events.CompleteAdding();
		}
	}

	void RaiseEvents()
	{
		foreach (var ev in m_Events.GetConsumingEnumerable())
		{
			try
			{
				OnEvent?.Invoke(ev);
			}
			catch (Exception ex)
			{
				Diagnostics2.Log.Error(ex, "failed to handle the debug adapter event '" + ev.@event + "'");
			}
		}
	}

	public void Dispose()
	{
		m_Disposed = true;
		m_Transport.Dispose();
	}
}

/*
 * Runs a debug session against a remote debugger that speaks a binary protocol, where every packet
 * is a type and length header followed by a serialized payload, and shows the target to the IDE as
 * a single thread. Start gets the transport from the subclass, checks a fixed identification
 * string and the protocol version, then starts a background thread that waits for the first stop.
 * Each later command goes through ExecuteCommand, which holds CommandLock while it sends one
 * packet and reads the matching reply. ExpectPacket passes interleaved debug messages to the
 * subclass and turns error and target-exit packets into exceptions. The most recent stop reply is
 * cached and drives the stack frames; the nested frame, expression and breakpoint classes send all
 * their requests back through the owning session.
 */
using VisualGDB;
using VisualGDB.Backend.CMakeDebugger;
using static VisualGDB.Backend.CMakeDebugger.HLDP;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using VisualGDBExpressions;
using VisualGDBExtensibility;
using MeldeTia.Tools;

abstract class HldpDebugSession : DebugSessionWrapper, ILifecycle, IDisposable, IDebugSession
{
	/// <summary>
	/// Reported as the only thread's ID by GetThreads; the other members use the literal 1.
	/// </summary>
	const int ThreadID = 1;

	/// <summary>
	/// Null until Start; Dispose sets it back to null, and Detach checks for null to decide whether
	/// any packets can be sent.
	/// </summary>
	HldpTransport mConnection;
	/// <summary>
	/// Comes from the handshake reply and is appended to an expression's full name to build the
	/// path prefix for its children.
	/// </summary>
	string mRemotePathSeparator;
	/// <summary>
	/// Set by Dispose and Detach; while it is set, Breakpoint2.Reset sends no delete command.
	/// </summary>
	bool IsShuttingDown;
	bool mTargetExited;

	protected abstract HldpTransport CreateSession();
	public abstract RawSourceFilePath ToRawSourcePath(string path);
	public abstract string GetPathString(RawSourceFilePath path);
	protected abstract void OnDebugMessage(int outputID, string message);
	public abstract DebugLanguageInfo Language3 { get; }

	public DebugState State { get; private set; }

	public ThreadCollection Threads => null;

	public RegisterSet Registers => null;

#pragma warning disable 0067
	public event EventHandler<SessionStoppedEventArgs> Stopped;
	public event EventHandler<SessionEndRequestedEventArgs> SessionStateChanged;
	public event EventHandler<OutputEventArgs> OutputReceived;
	public event EventHandler<ModuleEventArgs> ModuleLoaded;
#pragma warning restore 0067

	/// <summary>
	/// The thread currently blocked waiting for a stop packet; ContinueAfterInterrupt joins it
	/// before it starts another one.
	/// </summary>
	Thread ContinueWait;
	/// <summary>
	/// Keyed by the breakpoint ID the remote side assigns. It is locked on itself because the
	/// waiting thread reads it while breakpoints are added or removed on other threads.
	/// </summary>
	Dictionary<int, Breakpoint2> Breakpoints = new Dictionary<int, Breakpoint2>();
	/// <summary>
	/// Keeps each command packet and its reply together, so that concurrent callers cannot read
	/// each other's replies.
	/// </summary>
	object CommandLock = new object();

	/// <summary>
	/// A 0/1 flag that is swapped atomically, so SessionStateChanged is raised only for the first
	/// fatal error.
	/// </summary>
	int FatalErrorReported;

	/// <summary>
	/// The last stop report. The waiting thread and SetNextStatement2 write it, and GetStackFrames
	/// reads its call stack.
	/// </summary>
	Packets.StopReply mCurrentStopInfo;

	public virtual void OnBreakRequested(bool value)
	{
	}

	/// <summary>
	/// The argument is the command packet to send, and the remote side must answer it with
	/// scTargetRunning. With no argument, as in Start, nothing is sent and only the waiting thread
	/// is started. If the previous waiting thread has not finished within 500 ms, the call throws
	/// before it sends anything.
	/// </summary>
	private void ContinueAfterInterrupt(PacketType? expectedResponse = null, object payload = null)
	{
		State = DebugState.Running;

		Thread t = ContinueWait;
		if (t != null && !t.Join(500))
			throw new DebugSessionException("The target is already running");

		if (expectedResponse.HasValue)
			ExecuteCommand<object>(expectedResponse.Value, payload, PacketType.scTargetRunning);

		ContinueWait = new Thread(BackgroundWaitForBreakpoint);
		ContinueWait.Start();
	}

	protected virtual bool ShouldBreakOnInitialStop()
	{
		return true;
	}

	private void BackgroundWaitForBreakpoint()
	{
		try
		{
			// Blocks until the target stops, and fails when the stop packet has no payload.
			mCurrentStopInfo = ExpectPacket<Packets.StopReply>(PacketType.scTargetStopped) ?? throw new Exception("Failed to receive stop info");

			StopReason stopState;
			switch (mCurrentStopInfo.StopReason)
			{
				// If the reported ID is not in the dictionary, the stop is still reported, but
				// with a null tag.
				case TargetStopReason.Breakpoint:
					Breakpoint2 bp;
					lock (Breakpoints)
						bp = Breakpoints.GetOrDefault(mCurrentStopInfo.BreakpointID);

					stopState = new StopReason.BreakpointHit(1, bp?.Tag, null);
					break;
				case TargetStopReason.Exception:
					stopState = new StopReason.Signal(1, mCurrentStopInfo.StopReasonText);
					break;
				// By default the initial stop is reported as a break; a subclass that returns
				// false has it reported as reaching the entry point instead.
				case TargetStopReason.InitialBreakIn:
					if (ShouldBreakOnInitialStop())
						stopState = new StopReason.Break(1);
					else
						stopState = new StopReason.EntryPoint(1);
					break;
				default:
					stopState = new StopReason.Break(1);
					break;
			}

			// State is set before the event is raised, so handlers that create expressions pass
			// the Stopped check.
			State = DebugState.Stopped;
			Stopped?.Invoke(this, new SessionStoppedEventArgs(stopState));
		}
		catch (Exception ex)
		{
			// This also catches transport failures and the TargetExitedException thrown by
			// ExpectPacket.
			ReportFatalError(ex);
		}
	}

	void ReportFatalError(Exception ex)
	{
		Diagnostics2.Log.Error(ex, "Fatal HLDP excepion");
		State = DebugState.Failed;
		// State becomes Failed on every call, but only the caller that changes the flag from 0 to
		// 1 raises the end-of-session event.
		if (Interlocked.Exchange(ref FatalErrorReported, 1) == 0)
			SessionStateChanged?.Invoke(this, new SessionEndRequestedEventArgs(false));
	}

	public void Continue()
	{
		ContinueAfterInterrupt(PacketType.csContinue);
	}

	/// <summary>
	/// Only source-location and file/line targets are accepted. The Breakpoint2 constructor sends
	/// the create command at once and blocks until the remote side returns an ID.
	/// </summary>
	public IBreakpointItem CreateBreakpoint(BreakpointTarget target)
	{
		switch (target)
		{
			case BreakpointTarget.SourceLocationTarget location:
				return new Breakpoint2(this, location.Location);
			case BreakpointTarget.FileLineTarget fileLine:
				return new Breakpoint2(this, new RawSourceLocation(fileLine.FilePath, fileLine.LineNumber));
		}
		throw new Exception("High-level debugger protocol only supports file:line-style breakpoints.");
	}

	/// <summary>
	/// Only frames built by this session are accepted; the evaluator sends that frame's level with
	/// each expression it creates.
	/// </summary>
	public FrameEvaluator CreateFrameEvaluator(IStackFrame frame)
	{
		if (frame is StackFrame hldp)
			return new ExpressionEvaluator(this, hldp.frameinfo);
		throw new Exception("Unexpected frame type: " + frame);
	}

	public override void Dispose()
	{
		// The flag is set before the connection is closed, so breakpoints reset during teardown do
		// not try to send packets.
		IsShuttingDown = true;
		mConnection?.Dispose();
		mConnection = null;
	}

	public IDebugModule[] GetModules()
	{
		return null;
	}

	public ThreadDescriptor[] GetThreads(CommandOptions2 flags)
	{
		// Always a single thread, whatever flags are passed.
		return new ThreadDescriptor[]
		{
			new ThreadDescriptor(ThreadID, "Main", "CMake", "", null),
		};
	}

	public IDebugSession SelectThread(int ID)
	{
		return this;
	}

	public void CreateDumpFile(string fileName)
	{
		throw new NotSupportedException("This debug session does not support creating dump files");
	}

	public ThreadDescription GetThreadInfo()
	{
		return new ThreadDescription("(CMake)", 1);
	}

	/// <summary>
	/// Sends only the break-in packet and reads no reply; the resulting stop is picked up by the
	/// waiting thread.
	/// </summary>
	public void Interrupt()
	{
		lock (CommandLock)
			SendPacket(PacketType.csBreakIn, null);
	}

	/// <summary>
	/// With no connection, the session is reported as exited at once. Otherwise the target is
	/// broken into first, then detached or terminated; any replies are read by whatever thread is
	/// waiting for packets.
	/// </summary>
	public void Detach(bool resumeTarget)
	{
		IsShuttingDown = true;
		if (mConnection == null)
		{
			State = DebugState.Exited;
			SessionStateChanged?.Invoke(this, new SessionEndRequestedEventArgs(true));
			return;
		}

		SendPacket(PacketType.csBreakIn, null);
		SendPacket(resumeTarget ? PacketType.csDetach : PacketType.csTerminate, null);
	}

	public virtual void Start()
	{
		if (mConnection != null)
			throw new DebugSessionException("The HLDP session is already started");

		mConnection = CreateSession();

		// The remote side must first send exactly these bytes, including the trailing zero byte,
		// before any packet; a read of that exact length with a timeout argument of 5000 checks
		// this.
		var handshakeString = Encoding.UTF8.GetBytes("Dravidor High-Level Debug Protocol\0");
		var actual = new byte[handshakeString.Length];
		mConnection.Read(actual, actual.Length, 5000);
		if (!handshakeString.SequenceEqual(actual))
			throw new DebugSessionException("Failed to initiate HLDP handshake - unexpected identification string");

		var response = ExpectPacket<Packets.HandshakeReply>(PacketType.scHandshake);
		// The version must equal CurrentProtocolVersion exactly; both lower and higher versions
		// are rejected.
		if (response.Version < CurrentProtocolVersion || response.Version > CurrentProtocolVersion)
			throw new DebugSessionException("Unexpected remote HLDP version: " + response.Version);

		// If the remote side sends no separator, child expression paths are joined with ".".
		mRemotePathSeparator = response.PathSeparator ?? ".";
		SendPacket(PacketType.csHandshake, null);
		// No command is sent here, because the target's first stop arrives without being asked
		// for.
		ContinueAfterInterrupt();
	}

	/// <summary>
	/// Instruction-level steps map to the same commands as line-level steps; any other kind throws.
	/// </summary>
	public void Step(StepKind kind, int threadID)
	{
		switch (kind)
		{
			case StepKind.StepIn:
			case StepKind.StepInInstruction:
				ContinueAfterInterrupt(PacketType.csStepIn);
				break;
			case StepKind.StepOver:
			case StepKind.StepOverInstruction:
				ContinueAfterInterrupt(PacketType.csStepOver);
				break;
			case StepKind.StepOut:
				ContinueAfterInterrupt(PacketType.csStepOut);
				break;
			default:
				throw new ArgumentException(nameof(kind));
		}
	}

	/// <summary>
	/// The header is 8 bytes: the packet type as an int32, then the payload length as an int32,
	/// both in BitConverter's host byte order. For example, a length of 100000 gives a 65536-byte
	/// chunk, read once in full and then for the remaining 34464 bytes. A length of 0 skips the
	/// loop and yields an empty array, and a negative length is rejected. Any failure is reported
	/// as fatal and then rethrown.
	/// </summary>
	private PacketType BeginReceivePacket(ref byte[] ioBuffer)
	{
		try
		{
			byte [] header = new byte[8];
			mConnection.Read(header, header.Length, -1);
			int type = BitConverter.ToInt32(header, 0);
			int payload = BitConverter.ToInt32(header, 4);

			if (payload < 0)
				throw new DebugSessionException("Invalid HLDP packet length: " + payload);

			const int chunkSize = 65536;
			using (var stream = new MemoryStream())
			{
				byte[] chunk = new byte[Math.Min(payload, chunkSize)];
				for (int done = 0; done < payload; )
				{
					int count = Math.Min(chunk.Length, payload - done);
					mConnection.Read(chunk, count, -1);
					stream.Write(chunk, 0, count);
					done += count;
				}
				ioBuffer = stream.ToArray();
			}

			return (PacketType)type;
		}
		catch(Exception ex)
		{
			ReportFatalError(ex);
			throw;
		}
	}

	/// <summary>
	/// Loops until it gets a packet that is not a debug message; each debug message is passed to
	/// OnDebugMessage with OutputID 0 when its payload is empty.
	/// </summary>
	private _DataType ExpectPacket<_DataType>(PacketType type) where _DataType : class
	{
		byte[] packetData = null;

		PacketType result;
		for(; ; )
		{
			result = BeginReceivePacket(ref packetData);
			if (result == PacketType.scError)
			{
				var err = RawBlockReader.Deserialize<Packets.ErrorReply>(packetData, 0, RawBlockWriter.SerializeOptions.None);
				// A remote error surfaces as a configuration exception that carries the remote
				// message when there is one.
				throw new DebugSessionConfigException(err?.Message ?? "Failed to execute remote command");
			}

			if (result != PacketType.scDebugMessage)
				break;

			var dm = RawBlockReader.Deserialize<Packets.DebugMessage>(packetData, 0, RawBlockWriter.SerializeOptions.None);
			OnDebugMessage(dm?.OutputID ?? 0, dm?.Message);
		}

		// Target exit ends the session: the flag is set, the end event is raised, and the caller
		// receives TargetExitedException instead of a reply.
		if (result == PacketType.scTargetExited)
		{
			RawBlockReader.Deserialize<Packets.TargetExitedReply>(packetData, 0, RawBlockWriter.SerializeOptions.None);
			mTargetExited = true;
			SessionStateChanged?.Invoke(this, new SessionEndRequestedEventArgs(false));
			throw new TargetExitedException();
		}

		if (result != type)
			throw new DebugSessionException($"Unexpected packet type: {result}, expected {type}");

		// An empty payload gives null, which is why callers that expect a reply with data check
		// for null.
		return packetData == null || packetData.Length == 0 ? null : RawBlockReader.Deserialize<_DataType>(packetData, 0, RawBlockWriter.SerializeOptions.None);
	}

	/// <summary>
	/// A null payload sends only the header, with a length of 0. A byte array is sent as it is, and
	/// anything else is serialized first. Exceptions are reported as fatal and are not rethrown to
	/// the caller.
	/// </summary>
	public void SendPacket(PacketType type, object payload = null)
	{
		try
		{
			byte[] data;
			switch (payload)
			{
				case null:
					data = null;
					break;
				case byte[] bytes:
					data = bytes;
					break;
				default:
					data = RawBlockWriter.Serialize(payload, RawBlockWriter.SerializeOptions.None);
					break;
			}

			var header = BitConverter.GetBytes((int)type).Concat(BitConverter.GetBytes((data?.Length ?? 0))).ToArray();
			mConnection.Write(header);
			if(data != null)
				mConnection.Write(data);
		}
		catch (Exception ex)
		{
			ReportFatalError(ex);
		}
	}

	/// <summary>
	/// The lock covers both the send and the receive, so the reply read here belongs to this
	/// command.
	/// </summary>
	_ReplyType ExecuteCommand<_ReplyType>(PacketType command, object payload, PacketType expectedReply) where _ReplyType:class
	{
		lock (CommandLock)
		{
			SendPacket(command, payload);
			return ExpectPacket<_ReplyType>(expectedReply);
		}
	}

	int IDebugSession.ThreadCount => 1;

	/// <summary>
	/// The thread, frame range and flags are ignored; the whole cached call stack is wrapped on
	/// every call.
	/// </summary>
	IStackFrame[] IDebugSession.GetStackFrames(PermissionFlags2 threadID, int firstFrameIndex, int numFrames, CommandOptions2 executionFlags)
	{
		var stopInfo = mCurrentStopInfo;
		if (stopInfo?.CallStack == null)
			throw new Exception("The target is not stopped");

		var ret = (from csr in stopInfo.CallStack select WrapStackFrame(csr)).ToArray();
		return ret;
	}

	void IDebugSession.SetFrameVariable(int ThreadID, ref uint Frame)
	{
		throw new NotSupportedException();
	}

	/// <summary>
	/// The remote side reports running and then stopped. The stop packet is read here, not by the
	/// waiting thread, and State is not changed.
	/// </summary>
	void IDebugSession.SetNextStatement2(ulong argValue, IAbstractCodeLocation argLoc)
	{
		var location = argLoc.Location;
		ExecuteCommand<object>(PacketType.csSetNextStatement, new Packets.SetNextStatementRequest() { File = location.File.Path, Line = location.OneBasedLine }, PacketType.scTargetRunning);
		mCurrentStopInfo = ExpectPacket<Packets.StopReply>(PacketType.scTargetStopped) ?? throw new Exception("Target did not report stop info after setting next statement");
	}

	MemoryRange IDebugSession.GetMemoryRegion(MemoryRequest request)
	{
		return default(MemoryRange);
	}

	public IAbstractCodeLocation CreateCodeLocation(RawSourceLocation location)
	{
		return new CodeLocation(this, location);
	}

	/// <summary>
	/// The request object is serialized as it is and sent with the domain-specific create command;
	/// the breakpoint has no source location.
	/// </summary>
	protected IBreakpointItem CreateDomainBreakpoint(object request)
	{
		return new Breakpoint2(this, PacketType.csCreateDomainSpecificBreakpoint, request);
	}

	StackFrame WrapStackFrame(Packets.StopReply.StackFrameInfo sf) { return new StackFrame(this, sf); }

	/// <summary>
	/// Fetches the children of one remote evaluation the first time they are needed and caches them
	/// for later range queries.
	/// </summary>
	private class ChildrenProvider : IExpressionChildProvider
	{
		HldpDebugSession mOwner;
		private int evaluationID;
		readonly string fullPath;
		Packets.ExpressionChild[] map;

		public ChildrenProvider(HldpDebugSession owner, int evaluationID, string fullPath)
		{
			mOwner = owner;
			this.evaluationID = evaluationID;
			this.fullPath = fullPath;
		}

		public bool ChildrenAvailable => true;

		void LazyInit()
		{
			if (map != null)
				return;
			// The evaluation ID is carried in the same single-ID packet that breakpoints use.
			var reply = mOwner.ExecuteCommand<Packets.ExpressionChildrenReply>(PacketType.csQueryExpressionChildren, new Packets.BreakpointIdPacket() { ID = evaluationID }, PacketType.scExpressionChildrenQueried);
			map = reply?.Children ?? new Packets.ExpressionChild[0];
		}

		public ExpressionChildRange QueryChildren(int firstChildIndex, int count)
		{
			LazyInit();
			ExpressionChildRange range = new ExpressionChildRange();

			range.FirstChildIndex = firstChildIndex;
			// Skip and Take clamp to the cached array. For example, 5 children queried from index
			// 3 with a count of 10 return 2 nodes, while FirstChildIndex stays 3.
			range.Children = map.Skip(firstChildIndex).Take(count).Select(child => new ExpressionNode(mOwner, child, fullPath)).Cast<IExpression>().ToList();
			return range;
		}

		public int QueryChildrenCount(out ExpressionChildRange instantiatedChildRange)
		{
			LazyInit();
			instantiatedChildRange = null;
			return map?.Length ?? 0;
		}
	}

	/// <summary>
	/// Wraps one remote evaluation result. A child provider is created only when the remote side
	/// reports a nonzero child count.
	/// </summary>
	private class ExpressionNode : IExpression
	{
		private HldpDebugSession mOwner;
		Packets.ExpressionChild info;
		readonly string parentPath;
		readonly IExpressionChildProvider children;

		public ExpressionNode(HldpDebugSession owner, Packets.ExpressionChild info, string parentPath = null)
		{
			mOwner = owner;
			this.info = info;
			this.parentPath = parentPath;
			if(info.ChildCount != 0)
				children = new ChildrenProvider(owner, info.EvaluationID, FullNameForEvaluator + owner.mRemotePathSeparator);
		}

		public string ShortName => info.Name;
		public string Type => info.Type;
		public bool HasRawStringValue => false;
		public bool IsArray => false;
		public bool IsPointer => false;
		public bool IsCharacterArray => false;
		public int Size => 0;
		/// <summary>
		/// A null or empty remote value is shown as a single space.
		/// </summary>
		public ExpressionValue Value => new ExpressionValue.Custom(string.IsNullOrEmpty(info.Value) ? " " : info.Value);

		public AccessType AccessType => AccessType.ReadWrite;
		public DataOrCode DataOrCode => DataOrCode.Data;
		public string FullNameForEvaluator => parentPath + info.Name;
		public IExpressionChildProvider Children => children;

		public string GetRawStringValue(ExpressionValue value)
		{
			return null;
		}

		public string TryGetFullName()
		{
			return FullNameForEvaluator;
		}

		/// <summary>
		/// Any failure, including a remote error reply, becomes false plus the exception message.
		/// The cached value in info is not updated here.
		/// </summary>
		public bool TrySetValue(string value, out string error)
		{
			try
			{
				mOwner.ExecuteCommand<object>(PacketType.csSetExpressionValue,
					new Packets.SetExpressionValueRequest()
					{
						EvaluationID = info.EvaluationID,
						Value = value
					}, PacketType.scExpressionUpdated);
				error = null;
				return true;
			}
			catch (Exception ex)
			{
				error = ex.Message;
				return false;
			}
		}
	}

	private class ExpressionEvaluator : FrameEvaluator, IExpressionEvaluator
	{
		private HldpDebugSession mOwner;
		Packets.StopReply.StackFrameInfo mFrame;

		public ExpressionEvaluator(HldpDebugSession owner, Packets.StopReply.StackFrameInfo frame)
		{
			mOwner = owner;
			mFrame = frame;
		}

		public IExpression CreateExpression(string text, bool noSideEffects = false)
		{
			// noSideEffects is ignored, and a radix of 10 is passed.
			return CreateExpressionWithContext(text, 10, null, null);
		}

		public IExpression CreateExpressionWithContext(string nameToDisplay, int radix, string formatSpecifier, Func<string, string> fileID2path)
		{
			if (mOwner.State != DebugState.Stopped)
				throw new DebugSessionException("Cannot create expressions when the target is not stopped");
			// The expression is evaluated in the frame level captured when this evaluator was
			// created.
			var reply = mOwner.ExecuteCommand<Packets.CreateExpressionReply>(PacketType.csCreateExpression, new Packets.CreateExpressionRequest() { Expression = nameToDisplay, FrameLevel = mFrame.Level }, PacketType.scExpressionCreated);
			return new ExpressionNode(mOwner, reply.Expression, null);
		}

		public ExpressionValue EvaluateExpression(string nameToDisplay, string formatSpecifier)
		{
			throw new NotSupportedException();
		}

		public ExpressionValue EvaluateSubExpression(IExpression src, string fullPath, string subExpression)
		{
			throw new NotSupportedException();
		}

		public string ExamineMemoryAsString(ulong address, BasicStringFormat format)
		{
			throw new NotSupportedException();
		}

		public ExpressionEvaluation JumpTo(int argStackFrameIndex)
		{
			return default(ExpressionEvaluation);
		}

		public void InvokeCommand(string command, string subCommand)
		{
			throw new NotSupportedException();
		}
	}

	private class StackFrame : IStackFrame
	{
		readonly HldpDebugSession mOwner;
		public readonly Packets.StopReply.StackFrameInfo frameinfo;

		public StackFrame(HldpDebugSession owner, Packets.StopReply.StackFrameInfo frameinfo)
		{
			mOwner = owner;
			this.frameinfo = frameinfo;
		}

		public RawSourceLocation FileAndLine => new RawSourceLocation(new RawSourceFilePath(frameinfo.FilePath), frameinfo.Line);

		/// <summary>
		/// A frame with no function name is shown as "(root scope)".
		/// </summary>
		public string FunctionName => string.IsNullOrEmpty(frameinfo.FunctionName) ? "(root scope)" : frameinfo.FunctionName;

		public int ThreadID => 1;

		public int Level => frameinfo.Level;

		public ulong Address => 0;

		public string ModuleName => null;

		public bool IsPseudoFrame => false;

		public IDebugModule OptionalModule => null;

		public string BuildArgumentsHint(bool includeTypesOnly, bool cppStyle)
		{
			return frameinfo.ArgumentsHint;
		}

		public object CreateExpressionObject(string expression, string fullPath, out string error)
		{
			error = "Not supported";
			return null;
		}

		public DebugLanguageInfo GetLanguageNameAndGUID()
		{
			return mOwner.Language3;
		}

		public IEnumerable GetLocals()
		{
			return null;
		}
	}

	private const int CurrentProtocolVersion = 1;

	/// <summary>
	/// The main constructor creates the breakpoint remotely, then registers it in the owner's
	/// dictionary under the returned ID so that stop reports can be matched back to it. The
	/// file/line and function constructors only build the matching request.
	/// </summary>
	private class Breakpoint2 : IBreakpointItem
	{
		private readonly HldpDebugSession mOwner;
		private readonly int mID;
		private object mTag;
		private readonly RawSourceLocation mLocation;
		private bool isEnabled = true;

		public Breakpoint2(HldpDebugSession owner, PacketType type, object request)
		{
			mOwner = owner;
			var reply = mOwner.ExecuteCommand<Packets.BreakpointIdPacket>(type, request, PacketType.scBreakpointCreated);
			if (reply == null)
				throw new DebugSessionException("Remote side did not report breakpoint ID");
			mID = reply.ID;
			lock (mOwner.Breakpoints)
				mOwner.Breakpoints[mID] = this;
		}

		public Breakpoint2(HldpDebugSession owner, RawSourceLocation location) : this(owner, PacketType.csCreateBreakpoint, new Packets.CreateBreakpointRequest()
		{
			File = location.File.Path,
			Line = location.OneBasedLine,
		})
		{
			mLocation = location;
		}

		public Breakpoint2(HldpDebugSession owner, string function) : this(owner, PacketType.csCreateFunctionBreakpoint, new Packets.CreateFunctionBreakpointRequest { FunctionName = function })
		{
		}

		public bool IsBreakpointEnabled
		{
			get { return isEnabled; }
			set
			{
				isEnabled = value;
				// Only the enabled state is changed; Mask is always Line, and IgnoreCount and
				// Condition are left at their defaults.
				mOwner.ExecuteCommand<object>(PacketType.csUpdateBreakpoint, new Packets.UpdateBreakpointRequest
				{
					ID = mID,
					Mask = Packets.BreakpointKind.Line,
					NewEnabledState = value ? 1 : 0
				}, PacketType.scBreakpointUpdated);
			}
		}

		public bool IsResolved => true;

		public object Tag
		{
			get { return mTag; }
			set { mTag = value; }
		}

		public RawSourceLocation SourceLocation => mLocation;

		/// <summary>
		/// Nothing is sent during shutdown. Otherwise the dictionary entry is removed only after
		/// the remote side acknowledges the delete.
		/// </summary>
		public void Reset()
		{
			if (mOwner.IsShuttingDown)
				return;
			mOwner.ExecuteCommand<object>(PacketType.csDeleteBreakpoint, new Packets.BreakpointIdPacket { ID = mID }, PacketType.scBreakpointUpdated);
			lock (mOwner.Breakpoints)
				mOwner.Breakpoints.Remove(mID);
		}
	}

	private class CodeLocation : IAbstractCodeLocation
	{
		private HldpDebugSession mOwner;
		private readonly RawSourceLocation mLocation;

		public CodeLocation(HldpDebugSession owner, RawSourceLocation location)
		{
			mOwner = owner;
			mLocation = location;
		}

		public RawSourceLocation Location => mLocation;

		public DebugLanguageInfo Language => mOwner.Language3;

		public string OptionalName => null;

		public bool IsSameFunction(IAbstractCodeLocation other)
		{
			// Returns true for any other location of this type, whatever file or line it points
			// to.
			return other is CodeLocation;
		}
	}

	/// <summary>
	/// Payload shapes that are serialized with RawBlockWriter and read back with RawBlockReader on
	/// each side of the connection.
	/// </summary>
	private static class Packets
	{
		public class HandshakeReply
		{
			public int Version;
			public string PathSeparator;
		}

		public class StopReply
		{
			public TargetStopReason StopReason;
			public int BreakpointID;
			public string StopReasonText;
			public StackFrameInfo[] CallStack;

			public struct StackFrameInfo
			{
				public int Level;
				public string FunctionName;
				public string ArgumentsHint;
				public string FilePath;
				public int Line;

				public override string ToString()
				{
					return $"{FunctionName} in {FilePath}:{Line}";
				}
			}
		}

		public class CreateExpressionRequest
		{
			public int FrameLevel;
			public string Expression;
		}

		public class ErrorReply
		{
			public string Message;
		}

		public class DebugMessage
		{
			public int OutputID;
			public string Message;
		}

		public class TargetExitedReply
		{
			public int ExitCode;
		}

		public class CreateExpressionReply
		{
			public ExpressionChild Expression;
		}

		public class CreateBreakpointRequest
		{
			public string File;
			public int Line;
		}

		public class CreateFunctionBreakpointRequest
		{
			public string FunctionName;
		}

		public class BreakpointIdPacket
		{
			public int ID;
		}

		public class UpdateBreakpointRequest
		{
			public int ID;
			public BreakpointKind Mask;
			public int NewEnabledState;
			public int IgnoreCount;
			public string Condition;
		}

		public class ExpressionChildrenReply
		{
			public ExpressionChild[] Children;
		}

		public class SetExpressionValueRequest
		{
			public int EvaluationID;
			public string Value;
		}

		public class SetNextStatementRequest
		{
			public string File;
			public int Line;
		}

		public enum BreakpointKind
		{
			Line = 0,
		}

		/// <summary>
		/// EvaluationID names the remote evaluation in child queries and value updates; a nonzero
		/// ChildCount makes ExpressionNode create a child provider.
		/// </summary>
		public struct ExpressionChild
		{
			public int EvaluationID;
			public string Name;
			public string Type;
			public string Value;
			public int Flags;
			public int ChildCount;
		}
	}
}

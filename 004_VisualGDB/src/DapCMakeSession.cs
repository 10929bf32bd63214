/*
 * Drives a CMake script debug session over the Debug Adapter Protocol, implementing the host's
 * Debugger interface on top of a DebugSession2 connection. Start opens the configured pipe or TCP
 * endpoint, initializes the adapter and registers the initial breakpoints. Adapter events then
 * flow through processDAPEvent, which updates ExecutionState and raises Stopped or SessionEnded.
 * Breakpoints live in a per-file registry, and adding, removing or toggling one resends the
 * enabled breakpoints of its file. Stack traces, expressions and child variables are thin wrappers
 * that query the adapter on demand through the shared m_Session connection, so they need a started
 * session.
 */
using ZalmeZa.Commands;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using VisualGDB;
using VisualGDBExpressions;
using VisualGDBExtensibility;
using VisualGDBProjectHelpers;

/// <summary>Debug session for CMake scripts using the DAP protocol</summary>
internal class DapCMakeSession : Debugger, IDisposable
{
   private readonly ProjectContext m_Context;
   private readonly GDBSessionLaunchOptions.DAPCMakeDebugParameters m_Options;
   private DebugOutputBuffer m_Handlers;
   private DebugSession2 m_Session;
   /// <summary>
   /// Backing field for ExecutionState. Continue, Interrupt and Step set it to Continuing. It moves
   /// to Stopped or InferiorNotRunning only through adapter events or Disconnect.
   /// </summary>
   private DebuggerState m_State;
   /// <summary>
   /// Set by Disconnect and Dispose. Once true, removing a breakpoint no longer sends its file's
   /// set to the adapter, whose connection may already be gone.
   /// </summary>
   private bool m_Closing;
   /// <summary>
   /// Stays 0 until the first terminated or exited event, then is swapped to 1 atomically, so
   /// SessionEnded from adapter events fires at most once.
   /// </summary>
   private int m_IsTerminatingFlag;
   private readonly DebugLanguageInfo m_Language;
   /// <summary>
   /// Breakpoints grouped by file path, compared case-insensitively, so 'A.cmake' and 'a.cmake'
   /// share one list. Lookups and list edits lock the dictionary itself. Each list is the full set
   /// sent to the adapter for that file.
   /// </summary>
   private readonly Dictionary<string, List<DapBreakpoint>> m_BreakpointsPerFile = new Dictionary<string, List<DapBreakpoint>>(StringComparer.OrdinalIgnoreCase);

   public DebuggerState ExecutionState
   {
      get => m_State;
      private set => m_State = value;
   }

   public ThreadInfoProvider ThreadInfo => null;

   public ProcessInfoProvider ProcessInfo => null;

   public event EventHandler<ProgramStopEvent> Stopped;
   public event EventHandler<SessionTerminationReason> SessionEnded;
   public event EventHandler<BreakpointChangeEvent> BreakpointsChanged;
   public event EventHandler<DebugErrorEventArgs> ErrorReported;

   public DapCMakeSession(ProjectContext context, GDBSessionLaunchOptions.DAPCMakeDebugParameters options)
   {
      m_Context = context;
      m_Options = options;
   }

   public void Start()
   {
      // Only one connection per instance; a second call throws rather than replacing m_Session.
      if (m_Session != null)
         throw new Exception("The DAP session is already started");

      // Opens the configured endpoint as a read-write stream, which the transport below carries
      // DAP messages over.
      var pipe = ConnectionHelpers.CreatePipeOrTCPConnection(m_Options.Endpoint, FileAccess.ReadWrite, 5000);
      m_Session = new DebugSession2(new HeaderBasedMessageTransport(pipe, m_Handlers), false);
      // Subscribed before initialization so that events the adapter sends during the handshake
      // already reach processDAPEvent.
      m_Session.OnEvent += processDAPEvent;
      m_Session.InitializeSessionAndReturnProjectPath(new DapRequestArguments.ConfigurationArguments { AdapterId = "cmake", ClientName = "VisualGDB", Locale = "VisualGDB", WorkingDirectory = "path" }, true);
      // Initial breakpoints are created only after m_Session exists, because each DapBreakpoint
      // constructor syncs its file with the adapter right away. A null list counts as empty.
      foreach (var bp in m_Options.InitialBreakpoints ?? new GDBSessionLaunchOptions.DAPCMakeDebugParameters.SimpleBreakpointRequest[0])
         CreateBreakpoint(new BreakpointTarget.SourceLocationTarget(new RawSourceLocation(bp.File, bp.OneBasedLine), bp.File));
   }

   private void processDAPEvent(dap_Event ev)
   {
      // Null events are ignored.
      if (ev == null)
         return;
      else if (ev.@event == "terminated" || ev.@event == "exited")
      {
         // Both terminated and exited may arrive for one session. The exchange returns 0 only for
         // the first of them, so SessionEnded is raised once.
         m_State = DebuggerState.InferiorNotRunning;
         if (Interlocked.Exchange(ref m_IsTerminatingFlag, 1) == 0)
            SessionEnded?.Invoke(this, new SessionTerminationReason(false));
      }
      else if (ev.@event == "stopped")
      {
         m_State = DebuggerState.Stopped;
         var cast = ev as dap_Event.dap_OnStopped;
         // Falls back to thread 1 when the event is not a dap_OnStopped or carries no thread ID.
         // This matches the single thread GetThreads reports on failure.
         var tid = (cast?.ThreadID).GetValueOrDefault(1);
         Stopped?.Invoke(this, new ProgramStopEvent(createStopReasonObject(ev, tid), null));
      }
   }

   /// <summary>
   /// Maps the DAP stop reason string to a StopReason. Breakpoint, entry, step and exception get
   /// their own kinds; any other reason, or an event that is not dap_OnStopped, becomes Custom.
   /// </summary>
   private static StopReason createStopReasonObject(dap_Event ev, int tid)
   {
      if (ev is dap_Event.dap_OnStopped cast)
      {
         switch (cast.reason)
         {
            // Uses the watchpoint ID from the event, or -1 when there is none.
            case "breakpoint": return new StopReason.Breakpoint(tid, BreakpointHitKind.Normal, cast.TryGetWatchpointIDOrNegativeOne() ?? -1, null, default(ulong?));
            case "entry": return new StopReason.Starting(tid);
            case "step": return new StopReason.Step(tid);
            case "exception": return new StopReason.ExceptionThrown(tid, ExceptionEventKind.Unknown, cast.description, GDBController.KnownStopReason.Breakpoint);
         }
      }
      return new StopReason.Custom(tid);
   }

   /// <summary>Resume executing the debugged process</summary>
   public virtual void Continue(bool returnFromCurrentFunction)
   {
      // Marked Continuing before the request is sent; only a later stopped or terminated event
      // moves the state on.
      m_State = DebuggerState.Continuing;
      m_Session.ExecuteCommand(null, true);
   }

   public void Interrupt()
   {
      // Also set to Continuing: the state becomes Stopped only once the adapter's stopped event
      // arrives after the pause.
      m_State = DebuggerState.Continuing;
      // Thread 1, the ID that GetThreads and the stopped events fall back to.
      m_Session.Pause(1, true);
   }

   public void Step(GenericLegacyStepType kind, int threadID)
   {
      m_State = DebuggerState.Continuing;
      // Maps the five legacy step kinds onto DAP step requests. The instruction variants differ
      // only in using Statement granularity, and any other kind throws ArgumentException.
      switch (kind)
      {
         case GenericLegacyStepType.StepInto:
            m_Session.ExecuteCommand(new DebugFlow.StepRequest { ThreadId = threadID, Kind = DebugFlow.StepKind.Into }, true);
            break;
         case GenericLegacyStepType.StepIntoInstruction:
            m_Session.ExecuteCommand(new DebugFlow.StepRequest { ThreadId = threadID, Kind = DebugFlow.StepKind.Into, Mode = DebugFlow.SteppingMode.Statement }, true);
            break;
         case GenericLegacyStepType.StepOver:
            m_Session.ExecuteCommand(new DebugFlow.StepRequest { ThreadId = threadID, Kind = DebugFlow.StepKind.Over }, true);
            break;
         case GenericLegacyStepType.StepOverInstruction:
            m_Session.ExecuteCommand(new DebugFlow.StepRequest { ThreadId = threadID, Kind = DebugFlow.StepKind.Over, Mode = DebugFlow.SteppingMode.Statement }, true);
            break;
         case GenericLegacyStepType.StepOut:
            m_Session.ExecuteCommand(new DebugFlow.StepRequest { ThreadId = threadID, Kind = DebugFlow.StepKind.Out2 }, true);
            break;
         default:
            throw new ArgumentException(nameof(kind));
      }
   }

   /// <summary>
   /// Delegates to DebuggerExtensions.Step with the session and leaves m_State untouched; the
   /// adapter's terminated or exited event updates it.
   /// </summary>
   public void Terminate() => DebuggerExtensions.Step(m_Session, false, null);

   public void Disconnect(bool waitUntilFinished)
   {
      m_Closing = true;
      // Without a connection no adapter event can end the session, so the state and SessionEnded
      // are updated here instead.
      if (m_Session == null)
      {
         m_State = DebuggerState.InferiorNotRunning;
         SessionEnded?.Invoke(this, new SessionTerminationReason(true));
         return;
      }
      // With a connection, ending is left to the adapter's events; waitUntilFinished is passed
      // inverted.
      DebuggerExtensions.Resume(m_Session, !waitUntilFinished, false);
   }

   public void Dispose()
   {
      // Set before the session is disposed so that breakpoints reset afterwards skip syncing with
      // a null connection.
      m_Closing = true;
      m_Session?.Dispose();
      m_Session = null;
      // The project context is owned by this session and disposed with it.
      m_Context?.Dispose();
   }

   public DebugLanguageInfo Language2 => m_Language;

   public TargetDescriptor GetTargetDescription() => new TargetDescriptor("(CMake)", 1);

   public IDebugModule[] GetModules() => null;

   public ThreadDescriptor[] GetThreads(CommandOptions2 options)
   {
      try
      {
         // Any failure while querying, including a null m_Session, yields a single thread 1 named
         // Main. That is the ID used by the stopped-event fallback and by Interrupt.
         return m_Session.QueryThreads().Select(t => new ThreadDescriptor(t.Id, t.Name, "CMake", "", null)).ToArray();
      }
      catch
      {
         return new[] { new ThreadDescriptor(1, "Main", "CMake", "", null) };
      }
   }

   public IStackTrace GetThread(int threadID) => new ThreadStackFrames(this, threadID);

   /// <summary>
   /// Converts through the project bridge using the working directory and Unix base path, with
   /// backslashes for Windows remote hosts.
   /// </summary>
   public string ToRemotePath(RawSourceFilePath path) => m_Context.Bridge.ConvertUnixPathToWindowsStyleIfNeeded(path.Path, m_Context.WorkingDirectory, m_Context.UnixBasePath, PathTranslation.BackslashesForWindowsRemoteHosts);

   public RawSourceFilePath ToLocalPath(string path)
   {
      // Local sessions that don't use Cygwin cygdrive paths only swap backslashes for forward
      // slashes, so C:\a\b.cmake becomes C:/a/b.cmake, and a null path stays null. Otherwise the
      // bridge converts Windows paths to Unix style under the base path.
      if (!RemoteHostSettings.IsValid(m_Context.HostSettings) && m_Context.GDBSettings.PathStyle != GDBPathStyle.CygwinCygdrive)
         return new RawSourceFilePath(path?.Replace('\\', '/'));
      else
         return new RawSourceFilePath(m_Context.Bridge.ConvertWindowsPathToUnixStyleIfNeeded(path, m_Context.UnixBasePath));
   }

   public void CreateDumpFile(string outputFilePath) => throw new NotSupportedException("This debug session does not support creating dump files");

   /// <summary>
   /// Only frames produced by this session's stack traces can be evaluated; anything else throws.
   /// </summary>
   public IStackFrameUpdater GetExpressionEvaluator(IStackFrame frame) => frame is DapStackFrame cast ? new DapExpressionEvaluator(this, cast) : throw new Exception("Unexpected frame type: " + frame);

   /// <summary>
   /// Both supported targets end in a DapBreakpoint whose constructor registers it and syncs its
   /// file. Any other target throws.
   /// </summary>
   public IBreakpointItem CreateBreakpoint(BreakpointTarget action)
   {
      if (action is BreakpointTarget.SourceLocationTarget byLocation)
         return new DapBreakpoint(this, byLocation.Location);
      else if (action is BreakpointTarget.FileLineTarget byFile)
         return new DapBreakpoint(this, new RawSourceLocation(byFile.FilePath, byFile.LineNumber));
      else
         throw new Exception("DAP debugger only supports file:line and function breakpoints.");
   }

   public IAbstractCodeLocation CreateCodeLocation(RawSourceLocation loc) => new DapCodeLocation(this, loc);

   /// <summary>
   /// Sends every enabled breakpoint of the file in one SetBreakpoints request, so the adapter's
   /// set for that file is replaced as a whole. A file with no entry, or only disabled ones, is
   /// sent an empty list, which clears it.
   /// </summary>
   private void trySyncBreakpoints(string file)
   {
      List<DapBreakpoint> refBPs;
      lock (m_BreakpointsPerFile)
      {
         if (!m_BreakpointsPerFile.TryGetValue(file, out refBPs))
            refBPs = new List<DapBreakpoint>();
      }
      // The snapshot is taken after the lock is released. Disabled breakpoints are left out, which
      // is how disabling removes them from the adapter.
      var toEnable = refBPs.Where(r => r.IsEnabled).ToArray();
      var req = new DapRequestArguments.SetBreakpointsArguments
      {
         Source = new DapRequestArguments.SetBreakpointsArguments.SourceLocation { Path = file },
         Breakpoints = toEnable.Select(b => new DapRequestArguments.SetBreakpointsArguments.SourceBreakpoint { Line = b.SourceLocation.OneBasedLine }).ToArray()
      };

      var resp = m_Session.SetBreakpoints(req);
      // Response entries are paired with requests by index, and the loop stops at the shorter
      // array. With 3 enabled breakpoints and 2 returned entries, only the first two are resolved
      // and reported; a null array reports none.
      for (int i = 0; i < toEnable.Length && i < (resp.Breakpoints?.Length ?? 0); i++)
      {
         toEnable[i].ApplyResolution(resp.Breakpoints[i]);
         // Each resolved breakpoint is reported separately with the adapter's ID, or 0 when the
         // response has none.
         BreakpointsChanged?.Invoke(this, new BreakpointChangeEvent(new BreakpointChangeEvent.BreakpointChangingInfo[] { new BreakpointChangeEvent.BreakpointChangingInfo(resp.Breakpoints[i].Id.GetValueOrDefault(), toEnable[i]) }, null));
      }
   }

   /// <summary>
   /// Creates the file's list on first use, then resyncs the whole file outside the lock.
   /// </summary>
   private void addToBreakpointRegistry(DapBreakpoint desc, string file)
   {
      lock (m_BreakpointsPerFile)
      {
         if (!m_BreakpointsPerFile.TryGetValue(file, out var lst))
         {
            lst = new List<DapBreakpoint>();
            m_BreakpointsPerFile[file] = lst;
         }
         lst.Add(desc);
      }
      trySyncBreakpoints(file);
   }

   private void deleteFromBreakpointRegistry(DapBreakpoint desc, string file)
   {
      lock (m_BreakpointsPerFile)
      {
         if (m_BreakpointsPerFile.TryGetValue(file, out var lst))
            lst.Remove(desc);
      }
      // While closing, the list is still updated but nothing is sent to the adapter.
      if (!m_Closing)
         trySyncBreakpoints(file);
   }

   /// <summary>
   /// Keeps every appended line in memory; Text joins them with the platform newline.
   /// </summary>
   private class DebugOutputBuffer : ILogSink2
   {
      private readonly List<string> m_Lines = new List<string>();

      public void AppendLine(string data) => m_Lines.Add(data);

      public string Text => string.Join(Environment.NewLine, m_Lines.ToArray());
   }

   /// <summary>
   /// Stack view of one thread. Frames are fetched from the adapter on each GetStackFrames call,
   /// not cached.
   /// </summary>
   private class ThreadStackFrames : IStackTrace
   {
      private readonly DapCMakeSession m_Session;
      private readonly int m_ThreadID;

      public ThreadStackFrames(DapCMakeSession p, int tid)
      {
         m_Session = p;
         m_ThreadID = tid;
      }

      public int ThreadId => m_ThreadID;

      public IStackFrame[] GetStackFrames(PermissionFlags2 flags, int firstFrame, int numberOfFrames, CommandOptions2 options)
      {
         var frames = m_Session.m_Session.QueryStackTrace(new DapRequestArguments.ThreadReference { ThreadId = m_ThreadID }).StackFrames.Skip(firstFrame);
         // A numberOfFrames of zero or less means no limit. With firstFrame 2 and numberOfFrames
         // 0, every frame from the third onward is returned.
         return frames.Take(numberOfFrames <= 0 ? int.MaxValue : numberOfFrames).Select(f => createStackFrame(f)).ToArray();
      }

      public void ReadRegister(int index, ref uint value) => throw new NotSupportedException();

      public void SetNextStatement(ulong address, IAbstractCodeLocation location) => throw new NotSupportedException("SetNextStatement is not supported in DAP sessions");

      public TextDisassembler GetRegisterValues(DisassemblyFeatures features) => default(TextDisassembler);

      private IStackFrame createStackFrame(DapResponseBodies.StackFrameInfo frame) => new DapStackFrame(m_Session, frame, m_ThreadID);
   }

   /// <summary>
   /// Wraps one DAP stack frame. The DAP frame ID serves as Level and is what expression evaluation
   /// passes as FrameId.
   /// </summary>
   private class DapStackFrame : IStackFrame
   {
      private readonly DapCMakeSession m_Session;
      private readonly DapResponseBodies.StackFrameInfo m_Frame;
      private readonly int m_TID;

      public DapStackFrame(DapCMakeSession p, DapResponseBodies.StackFrameInfo f, int tid)
      {
         m_Session = p;
         m_Frame = f;
         m_TID = tid;
      }
      public DapResponseBodies.StackFrameInfo RawFrame => m_Frame;
      public RawSourceLocation FileAndLine => new RawSourceLocation(new RawSourceFilePath(m_Frame.Source.Path), m_Frame.Line);
      /// <summary>
      /// Frames without a name are shown as (root scope).
      /// </summary>
      public string FunctionName => string.IsNullOrEmpty(m_Frame.Name) ? "(root scope)" : m_Frame.Name;
      public int ThreadID => m_TID;
      public int Level => m_Frame.Id;
      public ulong Address => 0;
      public string ModuleName => null;
      public bool IsPseudoFrame => false;

      public IDebugModule OptionalModule => null;

      public string BuildArgumentsHint(bool evenIfDone, bool withParmTypes) => null;

      public object CreateExpressionObject(string name, string optionalAddress, out string failureReason)
      {
         failureReason = "Not supported";
         return null;
      }

      public DebugLanguageInfo GetLanguageNameAndGUID() => m_Session.Language2;

      public System.Collections.IEnumerable GetLocals() => null;
   }

   private class DapExpressionEvaluator : IStackFrameUpdater, IExpressionEvaluator
   {
      private readonly DapCMakeSession m_Session;
      private readonly DapStackFrame m_Frame;

      public DapExpressionEvaluator(DapCMakeSession p, DapStackFrame f)
      {
         m_Session = p;
         m_Frame = f;
      }

      public IExpression CreateExpression(string expression, bool asDataExpression = false) => CreateWatchExpression(expression, 10, null, null);

      public IExpression CreateWatchExpression(string expression, int baseForBinaryConstants, string optionalAddress, Func<string, string> preprocessor)
      {
         // Refuses unless the last adapter event or command left the session Stopped.
         if (m_Session.ExecutionState != DebuggerState.Stopped)
            throw new Exception("Cannot create expressions when the target is not stopped");
         // Evaluated in watch context against this frame's DAP ID. The result's variables
         // reference decides whether the expression gets children.
         var result = m_Session.m_Session.EvaluateExpression(new DapRequestArguments.EvaluateArguments { Expression = expression, FrameId = m_Frame.Level, Context = "watch" });
         return new DapExpression(m_Session, expression, result);
      }

      public ExpressionValue EvaluateExpression(string v, string type) => throw new NotSupportedException();

      public ExpressionValue EvaluateSubExpression(IExpression parent, string subExpr, string newType) => throw new NotSupportedException();

      public string ExamineMemoryAsString(ulong address, BasicStringFormat format) => throw new NotSupportedException();

      public GeneratedCodeForExpression GetMemoryRange(int index) => default(GeneratedCodeForExpression);

      public void SetExpressionValue(string expression, string value) => throw new NotSupportedException();
   }

   /// <summary>
   /// Top-level watch expression holding the evaluate response; its name is the exact text that was
   /// evaluated.
   /// </summary>
   private class DapExpression : IExpression
   {
      private readonly DapCMakeSession m_Session;
      private readonly string m_FullName;
      private readonly DapResponseBodies.EvaluateResponseBody m_Response;
      private readonly IExpressionChildProvider m_Children;

      public DapExpression(DapCMakeSession p, string fullName, DapResponseBodies.EvaluateResponseBody resp)
      {
         m_Session = p;
         m_FullName = fullName;
         m_Response = resp;
         // A positive variables reference means the value has members. Those children are named
         // with this expression plus a dot, so for X they become X.a, X.b.
         if (resp.VariablesReference > 0)
            m_Children = new DapChildProvider(p, resp.VariablesReference, FullNameForEvaluator + ".");
      }

      public string ShortName => m_FullName;
      public string Type => m_Response.Type;
      public bool HasRawStringValue => false;
      public bool IsArray => false;
      public bool IsPointer => false;
      public bool IsCharacterArray => false;
      public int Size => 0;
      /// <summary>
      /// An empty result is shown as a single space.
      /// </summary>
      public ExpressionValue Value => new ExpressionValue.Custom((string.IsNullOrEmpty(m_Response.Result) ? " " : m_Response.Result));
      public AccessType AccessType => AccessType.Readable | AccessType.Writeable;
      public DataOrCode DataOrCode => DataOrCode.DataType;
      public string FullNameForEvaluator => m_FullName;
      public IExpressionChildProvider Children => m_Children;

      public string GetRawStringValue(ExpressionValue v) => null;
      public string TryGetFullName() => m_FullName;
      public bool TrySetValue(string newValue, out string failReason)
      {
         failReason = "Setting values is not supported in DAP sessions";
         return false;
      }
   }

   /// <summary>
   /// Lists the members behind one DAP variables reference. It queries the adapter once on first
   /// use and caches the result for later calls.
   /// </summary>
   private class DapChildProvider : IExpressionChildProvider
   {
      private readonly DapCMakeSession m_Session;
      private readonly int m_VarRef;
      private readonly string m_ParentName;
      private DapResponseBodies.VariableInfo[] m_Variables;

      public DapChildProvider(DapCMakeSession p, int varRef, string parentName)
      {
         m_Session = p;
         m_VarRef = varRef;
         m_ParentName = parentName;
      }

      public bool ChildrenAvailable => true;

      private void ensureQueried()
      {
         if (m_Variables != null)
            return;
         var resp = m_Session.m_Session.QueryVariables(new DapRequestArguments.VariablesArguments { VariablesReference = m_VarRef });
         // A null variables array is stored as empty, so later calls don't query again and counts
         // return 0.
         m_Variables = resp.Variables ?? new DapResponseBodies.VariableInfo[0];
      }

      /// <summary>
      /// Slices the cached list: firstChild 10 with maxChildren 5 returns members 10 to 14, or
      /// fewer if the list is shorter.
      /// </summary>
      public ExpressionChildRange QueryChildren(int firstChild, int maxChildren)
      {
         ensureQueried();
         return new ExpressionChildRange
         {
            FirstChildIndex = firstChild,
            Children = m_Variables.Skip(firstChild).Take(maxChildren).Select(v => createWrapper(v)).ToList()
         };
      }

      public int QueryChildrenCount(out ExpressionChildRange optionalChildren)
      {
         ensureQueried();
         // Children are never returned here; callers page them through QueryChildren.
         optionalChildren = null;
         return m_Variables?.Length ?? 0;
      }

      private IExpression createWrapper(DapResponseBodies.VariableInfo variable) => new DapChildExpression(m_Session, variable, m_ParentName);
   }

   /// <summary>
   /// One member of an expanded value. Its evaluator name is the parent prefix plus its own name.
   /// </summary>
   private class DapChildExpression : IExpression
   {
      private readonly DapCMakeSession m_Session;
      private readonly DapResponseBodies.VariableInfo m_Variable;
      private readonly string m_FullName;
      private readonly IExpressionChildProvider m_Children;

      public DapChildExpression(DapCMakeSession p, DapResponseBodies.VariableInfo v, string parentName)
      {
         m_Session = p;
         m_Variable = v;
         m_FullName = parentName;
         // Nested members extend the prefix: a member y of X.a gets the name X.a.y.
         if (v.VariablesReference > 0)
            m_Children = new DapChildProvider(p, v.VariablesReference, FullNameForEvaluator + ".");
      }

      public string ShortName => m_Variable.Name;
      public string Type => m_Variable.Type;
      public bool HasRawStringValue => false;
      public bool IsArray => false;
      public bool IsPointer => false;
      public bool IsCharacterArray => false;
      public int Size => 0;
      /// <summary>
      /// Empty values are shown as a single space, like top-level expressions.
      /// </summary>
      public ExpressionValue Value => new ExpressionValue.Custom(string.IsNullOrEmpty(m_Variable.Value) ? " " : m_Variable.Value);
      public AccessType AccessType => AccessType.Readable | AccessType.Writeable;
      public DataOrCode DataOrCode => DataOrCode.DataType;
      public string FullNameForEvaluator => m_FullName + m_Variable.Name;
      public IExpressionChildProvider Children => m_Children;

      public string GetRawStringValue(ExpressionValue v) => null;
      public string TryGetFullName() => FullNameForEvaluator;
      public bool TrySetValue(string newValue, out string failReason)
      {
         failReason = "Setting values is not supported in DAP sessions";
         return false;
      }
   }

   /// <summary>
   /// Breakpoint at one source line, held in the owning session's per-file registry; enabling,
   /// disabling or resetting it resends its whole file.
   /// </summary>
   private class DapBreakpoint : IBreakpointItem
   {
      private readonly DapCMakeSession m_Session;
      private readonly string m_File;
      private readonly RawSourceLocation m_Location;
      private bool m_Active = true;
      /// <summary>
      /// Stays -1 until the adapter returns an ID in a SetBreakpoints response.
      /// </summary>
      private int m_ResolvedID = -1;
      private object m_Tag;

      public bool IsEnabled => m_Active;
      public RawSourceLocation SourceLocation => m_Location;
      public object Tag { get => m_Tag; set => m_Tag = value; }
      public bool IsResolved => m_ResolvedID >= 0;

      /// <summary>
      /// Registering in the constructor immediately sends the file's breakpoints, so m_Session must
      /// already be started.
      /// </summary>
      public DapBreakpoint(DapCMakeSession p, RawSourceLocation loc)
      {
         m_Session = p;
         m_Location = loc;
         m_File = loc.File.Path;
         m_Session.addToBreakpointRegistry(this, m_File);
      }

      /// <summary>
      /// This constructor leaves the file null, so enabling, disabling or resetting such a
      /// breakpoint syncs nothing.
      /// </summary>
      public DapBreakpoint(DapCMakeSession p, string filePath)
      {
         m_Session = p;
         m_File = null;
      }

      /// <summary>
      /// A response entry without an ID leaves the breakpoint unresolved at -1.
      /// </summary>
      public void ApplyResolution(DapResponseBodies.BreakpointInfo result) => m_ResolvedID = result.Id.GetValueOrDefault(-1);

      public bool IsBreakpointEnabled
      {
         get => m_Active;
         set
         {
            // Changing the flag resends the file's set, which adds or drops this line at the
            // adapter.
            m_Active = value;
            if (m_File != null)
               m_Session.trySyncBreakpoints(m_File);
         }
      }

      /// <summary>
      /// Removes the breakpoint from its file's list and, unless the session is closing, resends
      /// the remaining set.
      /// </summary>
      public void Reset()
      {
         m_Active = false;
         if (m_File != null)
            m_Session.deleteFromBreakpointRegistry(this, m_File);
      }
   }

   private class DapCodeLocation : IAbstractCodeLocation
   {
      private readonly DapCMakeSession m_Session;
      private readonly RawSourceLocation m_Location;

      public DapCodeLocation(DapCMakeSession p, RawSourceLocation loc)
      {
         m_Session = p;
         m_Location = loc;
      }

      public RawSourceLocation Location => m_Location;
      public DebugLanguageInfo Language => m_Session.Language2;
      public string OptionalName => null;
      /// <summary>
      /// Any two DAP code locations count as the same function, whatever their lines.
      /// </summary>
      public bool IsSameFunction(IAbstractCodeLocation otherLocation) => otherLocation is DapCodeLocation;
   }

}

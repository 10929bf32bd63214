using System;
using System.Threading;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using VisualGDB;

/// <summary>
/// A process launched on a HostContext port (by GDBDebugEngine.LaunchSuspended) and the one
/// program in it that the engine debugs: the IDE's process and program objects. One engine at a
/// time owns it (AttachEngine); the program's run control goes to that engine.
/// </summary>
internal abstract class DebugHostBase : ComHelperBase, IDebugProcess2, IDebugProgram2, IDebugProgramNode2
{
	readonly HostContext m_Port;
	readonly Guid m_ProcessGuid = Guid.NewGuid();
	readonly Guid m_ProgramGuid = Guid.NewGuid();
	GDBDebugEngine m_Engine;

	/// <summary>
	/// The name and process ID shown for the process; set by the derived constructor.
	/// </summary>
	protected ProcessIdentity m_HostDescriptor;

	/// <summary>
	/// What the launch asks of the program's first stop; null when nothing is asked.
	/// </summary>
	public LaunchStartupState StartupState;

	/// <summary>
	/// ResumeOnFirstStop: the engine runs the program on past its first stop, once, instead of
	/// reporting the stop to the IDE.
	/// </summary>
	public class LaunchStartupState
	{
		public bool ResumeOnFirstStop;
	}

	protected DebugHostBase(HostContext port)
	{
		m_Port = port;
		port?.AddProcess(this);
	}

	/// <summary>
	/// The process name the IDE shows.
	/// </summary>
	protected virtual string HostName => m_HostDescriptor?.Name;

	public int ProcessID => m_HostDescriptor?.ProcessID ?? 0;

	/// <summary>
	/// The name and process ID shown for the process; the engine sets what its session knows once
	/// GDB has loaded the program, and a part the session does not know (no name, ID 0) stays as
	/// the launch gave it.
	/// </summary>
	public ProcessIdentity Identity
	{
		get => m_HostDescriptor;
		set
		{
			if (value != null)
				m_HostDescriptor = new ProcessIdentity(value.Name ?? m_HostDescriptor?.Name, value.ProcessID != 0 ? value.ProcessID : ProcessID);
		}
	}

	public GDBDebugEngine Engine => m_Engine;

	/// <summary>
	/// Makes the engine the owner of this process; false when another engine owns it. null
	/// releases the ownership.
	/// </summary>
	public bool AttachEngine(GDBDebugEngine engine)
	{
		if (engine == null)
		{
			m_Engine = null;
			return true;
		}

		return Interlocked.CompareExchange(ref m_Engine, engine, null) == null || m_Engine == engine;
	}

	/// <summary>
	/// Called by GDBDebugEngine.ResumeProcess after the launch: the program is announced to the
	/// IDE, which then attaches the engine to it.
	/// </summary>
	public void Resume()
	{
		if (m_Port?.Notify == null)
			throw new InvalidOperationException("The port of the process cannot announce programs");
		ErrorHandler.ThrowOnFailure(m_Port.Notify.AddProgramNode(this));
	}

	/// <summary>
	/// Ends debugging of the process: the engine that owns it ends its session.
	/// </summary>
	public virtual void Close()
	{
		m_Port?.RemoveProcess(this);
		m_Engine?.ShutdownProcess(this);
	}

	public virtual int Detach()
	{
		m_Port?.RemoveProcess(this);
		m_Engine?.ShutdownSession(this, false);
		return VSConstants.S_OK;
	}

	public virtual int GetName(enum_GETNAME_TYPE gnType, out string pbstrName)
	{
		pbstrName = HostName;
		return pbstrName != null ? VSConstants.S_OK : VSConstants.S_FALSE;
	}

	int IDebugProgram2.GetName(out string pbstrName)
	{
		pbstrName = HostName;
		return VSConstants.S_OK;
	}

	public int Terminate()
	{
		Close();
		return VSConstants.S_OK;
	}

	public int CanDetach()
	{
		return VSConstants.S_OK;
	}

	public int CauseBreak()
	{
		return m_Engine?.CauseBreak() ?? VSConstants.E_FAIL;
	}

	public int EnumThreads(out IEnumDebugThreads2 ppEnum)
	{
		var threads = m_Engine?.GetProcessThreads(this);
		ppEnum = new ThreadEnumerator { Elements = threads == null ? new DebugContext[0] : new System.Collections.Generic.List<DebugContext>(threads).ToArray() };
		return VSConstants.S_OK;
	}

	#region IDebugProcess2
	public int EnumPrograms(out IEnumDebugPrograms2 ppEnum)
	{
		ppEnum = new ProgramEnumerator { Item = this };
		return VSConstants.S_OK;
	}

	public int GetInfo(enum_PROCESS_INFO_FIELDS Fields, PROCESS_INFO[] pProcessInfo)
	{
		var info = new PROCESS_INFO();
		if ((Fields & enum_PROCESS_INFO_FIELDS.PIF_FILE_NAME) != 0)
		{
			GetName(enum_GETNAME_TYPE.GN_FILENAME, out info.bstrFileName);
			info.Fields |= enum_PROCESS_INFO_FIELDS.PIF_FILE_NAME;
		}
		if ((Fields & enum_PROCESS_INFO_FIELDS.PIF_BASE_NAME) != 0)
		{
			GetName(enum_GETNAME_TYPE.GN_BASENAME, out info.bstrBaseName);
			info.Fields |= enum_PROCESS_INFO_FIELDS.PIF_BASE_NAME;
		}
		if ((Fields & enum_PROCESS_INFO_FIELDS.PIF_TITLE) != 0)
		{
			GetName(enum_GETNAME_TYPE.GN_TITLE, out info.bstrTitle);
			info.Fields |= enum_PROCESS_INFO_FIELDS.PIF_TITLE;
		}
		if ((Fields & enum_PROCESS_INFO_FIELDS.PIF_PROCESS_ID) != 0)
		{
			var id = new AD_PROCESS_ID[1];
			GetPhysicalProcessId(id);
			info.ProcessId = id[0];
			info.Fields |= enum_PROCESS_INFO_FIELDS.PIF_PROCESS_ID;
		}
		if ((Fields & enum_PROCESS_INFO_FIELDS.PIF_FLAGS) != 0)
		{
			info.Flags = m_Engine != null ? enum_PROCESS_INFO_FLAGS.PIFLAG_DEBUGGER_ATTACHED : 0;
			info.Fields |= enum_PROCESS_INFO_FIELDS.PIF_FLAGS;
		}

		pProcessInfo[0] = info;
		return VSConstants.S_OK;
	}

	public int GetServer(out IDebugCoreServer2 ppServer)
	{
		ppServer = null;
		return VSConstants.E_NOTIMPL;
	}

	int IDebugProcess2.Attach(IDebugEventCallback2 pCallback, Guid[] rgguidSpecificEngines, uint celtSpecificEngines, int[] rghrEngineAttach)
	{
		return VSConstants.E_NOTIMPL;
	}

	public int GetPhysicalProcessId(AD_PROCESS_ID[] pProcessId)
	{
		pProcessId[0] = new AD_PROCESS_ID { ProcessIdType = (uint)enum_AD_PROCESS_ID.AD_PROCESS_ID_SYSTEM, dwProcessId = (uint)ProcessID };
		return VSConstants.S_OK;
	}

	public int GetProcessId(out Guid pguidProcessId)
	{
		pguidProcessId = m_ProcessGuid;
		return VSConstants.S_OK;
	}

	public int GetAttachedSessionName(out string pbstrSessionName)
	{
		pbstrSessionName = null;
		return VSConstants.E_NOTIMPL;
	}

	public int GetPort(out IDebugPort2 ppPort)
	{
		ppPort = m_Port;
		return VSConstants.S_OK;
	}
	#endregion

	#region IDebugProgram2
	public int GetProcess(out IDebugProcess2 ppProcess)
	{
		ppProcess = this;
		return VSConstants.S_OK;
	}

	int IDebugProgram2.Attach(IDebugEventCallback2 pCallback)
	{
		return VSConstants.E_NOTIMPL;
	}

	public int GetProgramId(out Guid pguidProgramId)
	{
		pguidProgramId = m_ProgramGuid;
		return VSConstants.S_OK;
	}

	public int GetDebugProperty(out IDebugProperty2 ppProperty)
	{
		ppProperty = null;
		return VSConstants.E_NOTIMPL;
	}

	public int Execute()
	{
		m_Engine?.ResumeSession(0);
		return m_Engine != null ? VSConstants.S_OK : VSConstants.E_FAIL;
	}

	public int Continue(IDebugThread2 pThread)
	{
		return Execute();
	}

	/// <summary>
	/// Steps the thread: over (a line or an instruction), into, or out of its function.
	/// </summary>
	public int Step(IDebugThread2 pThread, enum_STEPKIND sk, enum_STEPUNIT Step)
	{
		var thread = pThread as DebugContext;
		if (m_Engine == null || thread == null)
			return VSConstants.E_FAIL;

		bool instruction = Step == enum_STEPUNIT.STEP_INSTRUCTION;
		GdbDebugger.StepKind kind;
		switch (sk)
		{
			case enum_STEPKIND.STEP_INTO:
				kind = instruction ? GdbDebugger.StepKind.StepInstruction : GdbDebugger.StepKind.StepInto;
				break;
			case enum_STEPKIND.STEP_OVER:
				kind = instruction ? GdbDebugger.StepKind.NextInstruction : GdbDebugger.StepKind.Next;
				break;
			case enum_STEPKIND.STEP_OUT:
				kind = GdbDebugger.StepKind.Finish;
				break;
			default:
				return VSConstants.E_NOTIMPL;
		}

		m_Engine.StepSession(kind, thread.ID, 0);
		return VSConstants.S_OK;
	}

	public int GetEngineInfo(out string pbstrEngine, out Guid pguidEngine)
	{
		pbstrEngine = "GDB";
		pguidEngine = GDBDebugEngine.EngineGuid;
		return VSConstants.S_OK;
	}

	public int EnumCodeContexts(IDebugDocumentPosition2 pDocPos, out IEnumDebugCodeContexts2 ppEnum)
	{
		ppEnum = null;
		return VSConstants.E_NOTIMPL;
	}

	public int GetMemoryBytes(out IDebugMemoryBytes2 ppMemoryBytes)
	{
		ppMemoryBytes = null;
		return VSConstants.E_NOTIMPL;
	}

	public int GetDisassemblyStream(enum_DISASSEMBLY_STREAM_SCOPE dwScope, IDebugCodeContext2 pCodeContext, out IDebugDisassemblyStream2 ppDisassemblyStream)
	{
		ppDisassemblyStream = null;
		return VSConstants.E_NOTIMPL;
	}

	public int EnumModules(out IEnumDebugModules2 ppEnum)
	{
		var modules = m_Engine?.GetDebugModules(0);
		ppEnum = new ModuleEnumerator { Elements = modules == null ? new DebugModule[0] : Array.ConvertAll(modules, m => m_Engine.GetOrCreateModule(m)) };
		return VSConstants.S_OK;
	}

	public int GetENCUpdate(out object ppUpdate)
	{
		ppUpdate = null;
		return VSConstants.E_NOTIMPL;
	}

	public int EnumCodePaths(string pszHint, IDebugCodeContext2 pStart, IDebugStackFrame2 pFrame, int fSource, out IEnumCodePaths2 ppEnum, out IDebugCodeContext2 ppSafety)
	{
		ppEnum = null;
		ppSafety = null;
		return VSConstants.E_NOTIMPL;
	}

	public int WriteDump(enum_DUMPTYPE DUMPTYPE, string pszDumpUrl)
	{
		return VSConstants.E_NOTIMPL;
	}
	#endregion

	#region IDebugProgramNode2
	public int GetProgramName(out string pbstrProgramName)
	{
		pbstrProgramName = HostName;
		return VSConstants.S_OK;
	}

	public int GetHostName(enum_GETHOSTNAME_TYPE dwHostNameType, out string pbstrHostName)
	{
		pbstrHostName = HostName;
		return VSConstants.S_OK;
	}

	public int GetHostPid(AD_PROCESS_ID[] pHostProcessId)
	{
		return GetPhysicalProcessId(pHostProcessId);
	}

	public int GetHostMachineName_V7(out string pbstrHostMachineName)
	{
		pbstrHostMachineName = null;
		return VSConstants.E_NOTIMPL;
	}

	public int Attach_V7(IDebugProgram2 pMDMProgram, IDebugEventCallback2 pCallback, uint dwReason)
	{
		return VSConstants.E_NOTIMPL;
	}

	public int DetachDebugger_V7()
	{
		return VSConstants.E_NOTIMPL;
	}
	#endregion

	class ProgramEnumerator : SingleItemEnumerator<IDebugProgram2, IEnumDebugPrograms2>, IEnumDebugPrograms2
	{
		int IEnumDebugPrograms2.Next(uint celt, IDebugProgram2[] rgelt, ref uint pceltFetched) => Next(celt, rgelt, ref pceltFetched);
		int IEnumDebugPrograms2.Skip(uint celt) => Skip(celt);
		int IEnumDebugPrograms2.Reset() => Reset();
		int IEnumDebugPrograms2.Clone(out IEnumDebugPrograms2 ppEnum) => Clone(out ppEnum);
		int IEnumDebugPrograms2.GetCount(out uint pcelt) => GetCount(out pcelt);
	}

	class ThreadEnumerator : ArrayEnumerator<IDebugThread2, DebugContext, IEnumDebugThreads2>, IEnumDebugThreads2
	{
		int IEnumDebugThreads2.Next(uint celt, IDebugThread2[] rgelt, ref uint pceltFetched) => Next(celt, rgelt, ref pceltFetched);
		int IEnumDebugThreads2.Skip(uint celt) => Skip(celt);
		int IEnumDebugThreads2.Reset() => Reset();
		int IEnumDebugThreads2.Clone(out IEnumDebugThreads2 ppEnum) => Clone(out ppEnum);
		int IEnumDebugThreads2.GetCount(out uint pcelt) => GetCount(out pcelt);
	}

	class ModuleEnumerator : ArrayEnumerator<IDebugModule2, DebugModule, IEnumDebugModules2>, IEnumDebugModules2
	{
		int IEnumDebugModules2.Next(uint celt, IDebugModule2[] rgelt, ref uint pceltFetched) => Next(celt, rgelt, ref pceltFetched);
		int IEnumDebugModules2.Skip(uint celt) => Skip(celt);
		int IEnumDebugModules2.Reset() => Reset();
		int IEnumDebugModules2.Clone(out IEnumDebugModules2 ppEnum) => Clone(out ppEnum);
		int IEnumDebugModules2.GetCount(out uint pcelt) => GetCount(out pcelt);
	}
}

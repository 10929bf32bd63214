using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using VisualGDB;

/// <summary>
/// One thread of the debugged program as the IDE sees it: its call stack (read from GDB each time
/// the IDE asks) and its properties from the session's last thread list (RawProperties).
/// ThreadTracker creates one for each GDB thread.
/// </summary>
internal class DebugContext : ComHelperBase, IDebugThread2
{
	readonly GDBDebugEngine m_Engine;
	readonly int m_ID;
	readonly DebugHostBase m_Host;

	/// <summary>
	/// Raised when the IDE asks for a property that only the full thread list gives (the name or
	/// the location), so that the list is read.
	/// </summary>
	public event Action<DebugContext> AdvancedInfoRequested;

	public DebugContext(GDBDebugEngine engine, int id, DebugHostBase host)
	{
		m_Engine = engine;
		m_ID = id;
		m_Host = host;
	}

	public GDBDebugEngine Engine => m_Engine;
	public int ID => m_ID;
	public DebugHostBase Host => m_Host;
	public DebugHostBase Process => m_Host;

	/// <summary>
	/// The program the thread runs in; the IDE's events name it.
	/// </summary>
	public IDebugProgram2 Program => m_Host;

	public ThreadDescriptor RawProperties { get; set; }

	public GDBDebugEngine.RegisterGroupsWarning RegisterGroupsWarning => m_Engine.GetRegistersWarning();

	/// <summary>
	/// Forgets the properties of the last thread list; called when the thread is about to be
	/// shown again, so that they are read anew.
	/// </summary>
	public void ResetProperties()
	{
		RawProperties = null;
	}

	public int EnumFrameInfo(enum_FRAMEINFO_FLAGS dwFieldSpec, uint nRadix, out IEnumDebugFrameInfo2 ppEnum)
	{
		ppEnum = null;
		var session = m_Engine.SessionWrapper;
		if (session == null)
			return VSConstants.E_FAIL;

		GdbStackFrame[] frames = GdbStackFrame.ListFrames(session.Session, m_ID);
		if (frames == null)
			return VSConstants.E_FAIL;

		var result = new FRAMEINFO[frames.Length];
		for (int i = 0; i < frames.Length; i++)
			result[i] = new StackFrameProperties(session, this, frames[i], i).BuildFrameInfo(dwFieldSpec, (int)nRadix);

		ppEnum = new FrameInfoEnumerator(result);
		return VSConstants.S_OK;
	}

	public int GetName(out string pbstrName)
	{
		pbstrName = RawProperties?.Name ?? string.Format("Thread {0}", m_ID);
		return VSConstants.S_OK;
	}

	public int SetThreadName(string pszName)
	{
		return VSConstants.E_NOTIMPL;
	}

	public int GetProgram(out IDebugProgram2 ppProgram)
	{
		ppProgram = m_Host;
		return VSConstants.S_OK;
	}

	public int CanSetNextStatement(IDebugStackFrame2 pStackFrame, IDebugCodeContext2 pCodeContext)
	{
		return VSConstants.S_FALSE;
	}

	public int SetNextStatement(IDebugStackFrame2 pStackFrame, IDebugCodeContext2 pCodeContext)
	{
		return VSConstants.E_NOTIMPL;
	}

	public int GetThreadId(out uint pdwThreadId)
	{
		pdwThreadId = (uint)m_ID;
		return VSConstants.S_OK;
	}

	/// <summary>
	/// GDB stops and resumes all threads together, so single threads are not suspended.
	/// </summary>
	public int Suspend(out uint pdwSuspendCount)
	{
		pdwSuspendCount = 0;
		return VSConstants.E_NOTIMPL;
	}

	public int Resume(out uint pdwSuspendCount)
	{
		pdwSuspendCount = 0;
		return VSConstants.E_NOTIMPL;
	}

	public int GetThreadProperties(enum_THREADPROPERTY_FIELDS dwFields, THREADPROPERTIES[] ptp)
	{
		if ((dwFields & (enum_THREADPROPERTY_FIELDS.TPF_NAME | enum_THREADPROPERTY_FIELDS.TPF_LOCATION)) != 0 && RawProperties == null)
			AdvancedInfoRequested?.Invoke(this);

		var raw = RawProperties;
		var props = new THREADPROPERTIES();
		if ((dwFields & enum_THREADPROPERTY_FIELDS.TPF_ID) != 0)
		{
			props.dwThreadId = (uint)m_ID;
			props.dwFields |= enum_THREADPROPERTY_FIELDS.TPF_ID;
		}
		if ((dwFields & enum_THREADPROPERTY_FIELDS.TPF_SUSPENDCOUNT) != 0)
		{
			props.dwSuspendCount = 0;
			props.dwFields |= enum_THREADPROPERTY_FIELDS.TPF_SUSPENDCOUNT;
		}
		if ((dwFields & enum_THREADPROPERTY_FIELDS.TPF_STATE) != 0)
		{
			props.dwThreadState = (uint)(m_Engine.State == GDBSessionState.Running ? enum_THREADSTATE.THREADSTATE_RUNNING : enum_THREADSTATE.THREADSTATE_STOPPED);
			props.dwFields |= enum_THREADPROPERTY_FIELDS.TPF_STATE;
		}
		if ((dwFields & enum_THREADPROPERTY_FIELDS.TPF_PRIORITY) != 0)
		{
			props.bstrPriority = "Normal";
			props.dwFields |= enum_THREADPROPERTY_FIELDS.TPF_PRIORITY;
		}
		if ((dwFields & enum_THREADPROPERTY_FIELDS.TPF_NAME) != 0)
		{
			GetName(out props.bstrName);
			props.dwFields |= enum_THREADPROPERTY_FIELDS.TPF_NAME;
		}
		if ((dwFields & enum_THREADPROPERTY_FIELDS.TPF_LOCATION) != 0 && raw?.Location != null)
		{
			props.bstrLocation = raw.Location;
			props.dwFields |= enum_THREADPROPERTY_FIELDS.TPF_LOCATION;
		}

		ptp[0] = props;
		return VSConstants.S_OK;
	}

	public int GetLogicalThread(IDebugStackFrame2 pStackFrame, out IDebugLogicalThread2 ppLogicalThread)
	{
		ppLogicalThread = null;
		return VSConstants.E_NOTIMPL;
	}

	/// <summary>
	/// The frames of one EnumFrameInfo call, handed out in order.
	/// </summary>
	class FrameInfoEnumerator : IEnumDebugFrameInfo2
	{
		readonly FRAMEINFO[] m_Frames;
		uint m_Position;

		public FrameInfoEnumerator(FRAMEINFO[] frames)
		{
			m_Frames = frames;
		}

		public int Next(uint celt, FRAMEINFO[] rgelt, ref uint pceltFetched)
		{
			uint fetched = 0;
			while (fetched < celt && m_Position < m_Frames.Length)
				rgelt[fetched++] = m_Frames[m_Position++];
			pceltFetched = fetched;
			return fetched == celt ? VSConstants.S_OK : VSConstants.S_FALSE;
		}

		public int Skip(uint celt)
		{
			if (m_Position + celt > m_Frames.Length)
			{
				m_Position = (uint)m_Frames.Length;
				return VSConstants.S_FALSE;
			}
			m_Position += celt;
			return VSConstants.S_OK;
		}

		public int Reset()
		{
			m_Position = 0;
			return VSConstants.S_OK;
		}

		public int Clone(out IEnumDebugFrameInfo2 ppEnum)
		{
			ppEnum = new FrameInfoEnumerator(m_Frames) { m_Position = m_Position };
			return VSConstants.S_OK;
		}

		public int GetCount(out uint pcelt)
		{
			pcelt = (uint)m_Frames.Length;
			return VSConstants.S_OK;
		}
	}
}

/*
 * Serves as the debug port of the engine's processes. AddProcess and RemoveProcess keep the list
 * that GetProcess and EnumProcesses read. The port is its own and only connection point, so the
 * IDE subscribes through FindConnectionPoint and Advise, and AddProgramNode then sends a
 * ProgramCreateEvent to every subscriber. Each list is locked on itself, so these calls may
 * overlap across threads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using Microsoft.VisualStudio.OLE.Interop;
using VisualGDB;

/// <summary>
/// The port that the engine's processes are launched on (GDBDebugEngine.LaunchSuspended takes
/// only this port; GDBPortSupplier makes it): it lists the processes launched on it, and announces
/// a resumed process's program (AddProgramNode) to the IDE, which listens to the port's events
/// (IDebugPortEvents2) and then attaches the engine to the program.
/// </summary>
internal class HostContext : ComHelperBase, IDebugPort2, IDebugPortNotify2, IConnectionPointContainer, IConnectionPoint
{
	readonly string m_Name;
	readonly Guid m_ID = Guid.NewGuid();
	readonly IDebugPortSupplier2 m_Supplier;
	readonly List<DebugHostBase> m_Processes = new List<DebugHostBase>();
	readonly Dictionary<uint, IDebugPortEvents2> m_Listeners = new Dictionary<uint, IDebugPortEvents2>();
	/// <summary>
	/// Advise increments this before storing, so the first cookie is 1 and each later Advise gets
	/// the next number.
	/// </summary>
	uint m_LastCookie;

	public HostContext(string name, IDebugPortSupplier2 supplier)
	{
		m_Name = name;
		m_Supplier = supplier;
	}

	/// <summary>
	/// Where a resumed process's program is announced, so that the IDE attaches the engine to it.
	/// </summary>
	public IDebugPortNotify2 Notify => this;

	public int AddProgramNode(IDebugProgramNode2 pProgramNode)
	{
		// Only nodes that are this engine's own DebugHostBase processes are announced; any other
		// node gets E_INVALIDARG.
		var program = pProgramNode as DebugHostBase;
		if (program == null)
			return VSConstants.E_INVALIDARG;

		// Listeners are copied under the lock and called outside it, so a listener may Advise or
		// Unadvise from inside its callback without changing the dictionary during the loop.
		IDebugPortEvents2[] listeners;
		lock (m_Listeners)
			listeners = m_Listeners.Values.ToArray();

		var evt = new ProgramCreateEvent(program);
		Guid iid = evt.EventInterface.GUID;
		foreach (var listener in listeners)
			listener.Event(null, this, program, program, evt, ref iid);
		return VSConstants.S_OK;
	}

	public int RemoveProgramNode(IDebugProgramNode2 pProgramNode)
	{
		// Nothing is removed here; a process leaves the list only through RemoveProcess.
		return VSConstants.S_OK;
	}

	public void FindConnectionPoint(ref Guid riid, out IConnectionPoint ppCP)
	{
		// Only IDebugPortEvents2 subscriptions are accepted; any other interface gets
		// CONNECT_E_NOCONNECTION.
		if (riid != typeof(IDebugPortEvents2).GUID)
			throw new COMException("The port sends no events of this kind", unchecked((int)0x80040200));   // CONNECT_E_NOCONNECTION
		ppCP = this;
	}

	public void EnumConnectionPoints(out IEnumConnectionPoints ppEnum) => throw new NotImplementedException();

	public void GetConnectionInterface(out Guid pIID) => pIID = typeof(IDebugPortEvents2).GUID;

	public void GetConnectionPointContainer(out IConnectionPointContainer ppCPC) => ppCPC = this;

	public void Advise(object pUnkSink, out uint pdwCookie)
	{
		lock (m_Listeners)
			m_Listeners[pdwCookie = ++m_LastCookie] = (IDebugPortEvents2)pUnkSink;
	}

	public void Unadvise(uint dwCookie)
	{
		// An unknown cookie is ignored.
		lock (m_Listeners)
			m_Listeners.Remove(dwCookie);
	}

	public void EnumConnections(out IEnumConnections ppEnum) => throw new NotImplementedException();

	internal void AddProcess(DebugHostBase process)
	{
		lock (m_Processes)
			m_Processes.Add(process);
	}

	internal void RemoveProcess(DebugHostBase process)
	{
		lock (m_Processes)
			m_Processes.Remove(process);
	}

	public int GetPortName(out string pbstrName)
	{
		pbstrName = m_Name;
		return VSConstants.S_OK;
	}

	public int GetPortId(out Guid pguidPort)
	{
		pguidPort = m_ID;
		return VSConstants.S_OK;
	}

	public int GetPortRequest(out IDebugPortRequest2 ppRequest)
	{
		ppRequest = null;
		return VSConstants.E_NOTIMPL;
	}

	public int GetPortSupplier(out IDebugPortSupplier2 ppSupplier)
	{
		ppSupplier = m_Supplier;
		// A port made without a supplier reports E_NOTIMPL.
		return m_Supplier != null ? VSConstants.S_OK : VSConstants.E_NOTIMPL;
	}

	public int GetProcess(AD_PROCESS_ID ProcessId, out IDebugProcess2 ppProcess)
	{
		lock (m_Processes)
			ppProcess = m_Processes.FirstOrDefault(p => p.ProcessID == ProcessId.dwProcessId);
		return ppProcess != null ? VSConstants.S_OK : VSConstants.E_FAIL;
	}

	public int EnumProcesses(out IEnumDebugProcesses2 ppEnum)
	{
		lock (m_Processes)
			ppEnum = new ProcessEnumerator { Elements = m_Processes.ToArray() };
		return VSConstants.S_OK;
	}

	/// <summary>
	/// Each interface method forwards to the ArrayEnumerator member of the same name.
	/// </summary>
	class ProcessEnumerator : ArrayEnumerator<IDebugProcess2, DebugHostBase, IEnumDebugProcesses2>, IEnumDebugProcesses2
	{
		int IEnumDebugProcesses2.Next(uint celt, IDebugProcess2[] rgelt, ref uint pceltFetched) => Next(celt, rgelt, ref pceltFetched);
		int IEnumDebugProcesses2.Skip(uint celt) => Skip(celt);
		int IEnumDebugProcesses2.Reset() => Reset();
		int IEnumDebugProcesses2.Clone(out IEnumDebugProcesses2 ppEnum) => Clone(out ppEnum);
		int IEnumDebugProcesses2.GetCount(out uint pcelt) => GetCount(out pcelt);
	}
}

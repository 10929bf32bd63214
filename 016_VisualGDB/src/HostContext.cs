using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using VisualGDB;

/// <summary>
/// The port that the engine's processes are launched on (GDBDebugEngine.LaunchSuspended takes
/// only this port): it lists the processes launched on it, and hands a resumed process's program
/// to the IDE through the notification object of the IDE port it stands for.
/// </summary>
internal class HostContext : ComHelperBase, IDebugPort2
{
	readonly string m_Name;
	readonly Guid m_ID = Guid.NewGuid();
	readonly IDebugPortSupplier2 m_Supplier;
	readonly List<DebugHostBase> m_Processes = new List<DebugHostBase>();

	public HostContext(string name, IDebugPortSupplier2 supplier, IDebugPortNotify2 notify)
	{
		m_Name = name;
		m_Supplier = supplier;
		Notify = notify;
	}

	/// <summary>
	/// Where a resumed process's program is announced, so that the IDE attaches the engine to it.
	/// </summary>
	public IDebugPortNotify2 Notify { get; }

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
			ppEnum = new ProcessEnumerator { b = m_Processes.ToArray() };
		return VSConstants.S_OK;
	}

	class ProcessEnumerator : c<IDebugProcess2, DebugHostBase, IEnumDebugProcesses2>, IEnumDebugProcesses2
	{
		int IEnumDebugProcesses2.Next(uint celt, IDebugProcess2[] rgelt, ref uint pceltFetched) => Next(celt, rgelt, ref pceltFetched);
		int IEnumDebugProcesses2.Skip(uint celt) => Skip(celt);
		int IEnumDebugProcesses2.Reset() => Reset();
		int IEnumDebugProcesses2.Clone(out IEnumDebugProcesses2 ppEnum) => Clone(out ppEnum);
		int IEnumDebugProcesses2.GetCount(out uint pcelt) => GetCount(out pcelt);
	}
}

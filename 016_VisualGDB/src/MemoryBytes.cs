using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using VisualGDB;

/// <summary>
/// The debugged program's memory as the IDE's memory window reads and writes it, through GDB.
/// </summary>
internal class MemoryBytes : ComHelperBase, IDebugMemoryBytes2
{
	readonly GdbSession2 m_Session;

	public MemoryBytes(GdbSession2 session)
	{
		m_Session = session;
	}

	/// <summary>
	/// Bytes GDB cannot read are counted as unreadable; the read stops at the first of them.
	/// </summary>
	public int ReadAt(IDebugMemoryContext2 pStartContext, uint dwCount, byte[] rgbMemory, out uint pdwRead, ref uint pdwUnreadable)
	{
		pdwRead = 0;
		var context = pStartContext as DebugMemoryContext;
		if (context == null)
			return VSConstants.E_INVALIDARG;

		byte[] data = m_Session.ReadMemory(context.Address, (int)dwCount, out uint bytesRead);
		int count = data == null ? 0 : Math.Min(data.Length, (int)Math.Min(bytesRead, dwCount));
		if (count > 0)
			Array.Copy(data, rgbMemory, count);
		pdwRead = (uint)count;
		pdwUnreadable = dwCount - pdwRead;
		return VSConstants.S_OK;
	}

	public int WriteAt(IDebugMemoryContext2 pStartContext, uint dwCount, byte[] rgbMemory)
	{
		var context = pStartContext as DebugMemoryContext;
		if (context == null)
			return VSConstants.E_INVALIDARG;
		return m_Session.WriteMemory(context.Address, rgbMemory, (int)dwCount) ? VSConstants.S_OK : VSConstants.E_FAIL;
	}

	public int GetSize(out ulong pqwSize)
	{
		pqwSize = 0;
		return VSConstants.E_NOTIMPL;
	}
}

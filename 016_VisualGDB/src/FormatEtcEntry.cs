/*
 * Pairs a FORMATETC with a global memory handle and a transfer direction, and frees that handle at
 * most once, through Dispose or the finalizer.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.OLE.Interop;

internal sealed class FormatEtcEntry : IDisposable
{
	private FORMATETC m_FormatEtc;
	private long m_Handle;
	private DATADIR m_Direction;
	private bool m_Disposed;

	internal FORMATETC FormatEtc
	{
		get { return m_FormatEtc; }
	}

	internal long Handle
	{
		get { return m_Handle; }
	}

	internal DATADIR Direction
	{
		get { return m_Direction; }
	}

	internal FormatEtcEntry(FORMATETC formatEtc, IntPtr handle, DATADIR direction)
	{
		m_FormatEtc = formatEtc;
		m_Handle = (long)handle;
		m_Direction = direction;
	}

	~FormatEtcEntry()
	{
		Dispose(false);
	}

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	private void Dispose(bool disposing)
	{
		if (!m_Disposed)
		{
			// The lock is static, so frees from any entry, whether from Dispose or the finalizer
			// thread, run one at a time.
			lock (s_Lock)
			{
				// The handle is freed on explicit Dispose or when the finalizer runs.
				if (m_Handle != 0)
				{
					Marshal.FreeHGlobal((IntPtr)m_Handle);
					m_Handle = 0;
				}

				m_Disposed = true;
			}
		}
	}

	private static volatile object s_Lock = new object();
}

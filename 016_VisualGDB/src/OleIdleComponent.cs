/*
 * Registers with the OLE component manager for idle and periodic idle time at a 1000 ms interval
 * and passes each idle call on to the registered service hosts. Hosts are held in a lock-guarded
 * dictionary, and both idle handling and cache resets work on snapshots of it. Dispose revokes the
 * registration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.OLE.Interop;
using VisualGDB.VSPackage;

internal class OleIdleComponent : IOleComponent, IDisposable
{
	private uint _ComponentID;
	private readonly IOleComponentManager _Manager;
	private bool _ErrorReported;
	private readonly Dictionary<Type, IServiceHost> _Components = new Dictionary<Type, IServiceHost>();

	public OleIdleComponent(IOleComponentManager manager)
	{
		_Manager = manager;

		var info = new OLECRINFO[1];
		info[0].cbSize = (uint)Marshal.SizeOf(typeof(OLECRINFO));
		info[0].grfcrf = (uint)(_OLECRF.olecrfNeedIdleTime | _OLECRF.olecrfNeedPeriodicIdleTime);
		info[0].grfcadvf = (uint)(_OLECADVF.olecadvfModal | _OLECADVF.olecadvfRedrawOff | _OLECADVF.olecadvfWarningsOff);
		info[0].uIdleTimeInterval = 1000;

		manager.FRegisterComponent(this, info, out _ComponentID);
	}

	public void RegisterComponent(IServiceHost host)
	{
		lock (_Components)
		{
			// Keyed by the runtime type of the host's Configuration2, so a later host with the
			// same configuration type replaces the earlier one. Both the host and its
			// Configuration2 must be non-null.
			_Components[host.Configuration2.GetType()] = host;
		}
	}

	public void Dispose()
	{
		if (_ComponentID != 0 && _Manager != null)
		{
			_Manager.FRevokeComponent(_ComponentID);
			// Zeroing the ID makes a repeated Dispose do nothing.
			_ComponentID = 0;
		}
	}

	public int FContinueMessageLoop(uint uReason, IntPtr pvLoopData, MSG[] pMsgPeeked)
	{
		return 1;
	}

	public int FDoIdle(uint grfidlef)
	{
		List<IServiceHost> hosts;
		lock (_Components)
		{
			// Copied under the lock so host callbacks run without holding it, and registrations
			// made during idle cannot disturb the enumeration.
			hosts = new List<IServiceHost>(_Components.Values);
		}

		if (hosts.Count == 0)
			return 0;

		foreach (var host in hosts)
		{
			try
			{
				// Passes true when this is a periodic idle call.
				host.OnIdle((grfidlef & (uint)_OLEIDLEF.oleidlefPeriodic) != 0);
			}
			catch (Exception ex)
			{
				// Only the first failure in the component's lifetime is reported; later failures
				// are swallowed.
				if (!_ErrorReported)
				{
					_ErrorReported = true;
					ErrorReporter.ReportException(ex);
				}
			}
		}

		// Returning 0 tells the manager that no further idle time is requested right now.
		return 0;
	}

	public int FPreTranslateMessage(MSG[] pMsg)
	{
		return 0;
	}

	public int FQueryTerminate(int fPromptUser)
	{
		return 1;
	}

	public int FReserved1(uint dwReserved, uint message, IntPtr wParam, IntPtr lParam)
	{
		return 1;
	}

	public IntPtr HwndGetWindow(uint dwWhich, uint dwReserved)
	{
		return IntPtr.Zero;
	}

	public void OnActivationChange(IOleComponent pic, int fSameComponent, OLECRINFO[] pcrinfo, int fHostIsActivating, OLECHOSTINFO[] pchostinfo, uint dwReserved)
	{
	}

	public void OnAppActivate(int fActive, uint dwOtherThreadID)
	{
	}

	public void OnEnterState(uint uStateID, int fEnter)
	{
	}

	public void OnLoseActivation()
	{
	}

	public void Terminate()
	{
	}

	public void ResetAllCaches(EnvDTE.DTE dte, VisualGDBPackageCommon package)
	{
		IServiceHost[] hosts;
		lock (_Components)
		{
			hosts = _Components.Values.ToArray();
		}

		FontColorCacheResetter.ResetFontCache(dte, package, hosts);
	}
}

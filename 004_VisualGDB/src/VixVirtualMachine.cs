/*
 * Controls a VMware virtual machine through the VIX library, which is loaded once and shared by
 * all instances through static fields. Every VIX call, including the open call in the constructor,
 * goes through the host object's n method with -1. The first instance loads the library, gets the
 * host handle, and subscribes Shutdown to the host's l event. Shutdown frees the host handle and
 * the library together and clears the flag, so a later instance loads them again. Dispose frees
 * only this instance's VM handle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using VirtualMachineController.Interfaces;

internal class VixVirtualMachine : co3, u8, IDisposable
{
    private static oq5 _Api;
    private static bool _Initialized;
    private static oq5.m _HostHandle;

    private oq5.m _VmHandle;
    private dq5 _Host;

    private const int PowerStateProperty = 129;
    private const int PoweredOnFlag = 8;

    private static void EnsureInitialized(dq5 host, string libraryPath)
    {
        if (!_Initialized)
        {
            // The flag is set before loading, so a failed load is not retried; later calls skip
            // the block, find _Api or _HostHandle null below, and throw.
            _Initialized = true;
            // An explicit libraryPath takes priority over the registry InstallPath value.
            string vixDir = libraryPath ?? Registry.LocalMachine.OpenSubKey("SOFTWARE\\VMWare, Inc.\\VMWare VIX")?.GetValue("InstallPath") as string;
            if (vixDir == null)
                throw new Exception("Could not determine VIX path from registry");

            // The pointer size picks the 64-bit or 32-bit DLL to match the process.
            _Api = new oq5(Path.Combine(vixDir, IntPtr.Size == 8 ? "Vix64AllProductsDyn.dll" : "VixAllProductsDyn.dll"));
            using (oq5.m job = _Api.p())
            {
                _HostHandle = _Api.l(job);
            }

            host.l += new ThreadStart(Shutdown);
        }

        if (_Api == null || _HostHandle == null)
            throw new Exception("Failed to initialize VMWare VIX API");
    }

    private static void Shutdown()
    {
        if (!_Initialized)
            return;

        // A raw handle of zero is not passed to the library's release call.
        if (_HostHandle != null && _HostHandle.a != 0)
        {
            _Api.u.Invoke(_HostHandle.a);
            _HostHandle.Dispose();
        }

        _HostHandle = null;
        _Api.Dispose();
        _Api = null;
        _Initialized = false;
    }

    public VixVirtualMachine(string vmxPath, dq5 host, string libraryPath)
    {
        _Host = host;
        _Host.n<object>(() =>
        {
            EnsureInitialized(host, libraryPath);
            // The job wrapper is disposed once the VM handle has been taken from it.
            using (oq5.m job = new oq5.m(_Api, _Api.a.Invoke(_HostHandle.a, vmxPath, 0, 0, IntPtr.Zero, IntPtr.Zero)))
            {
                _VmHandle = _Api.l(job);
            }
            return null;
        }, -1);
    }

    public bool IsRunning
    {
        get { return _Host.n<bool>(QueryIsRunning, -1); }
    }

    public VirtualMachineState PowerState
    {
        get
        {
            // Only two states are reported, so any state that is not running counts as Stopped.
            if (!IsRunning)
                return VirtualMachineState.Stopped;
            return VirtualMachineState.Running;
        }
    }

    public int Progress
    {
        get { return 0; }
    }

    public void Start()
    {
        _Host.n<object>(DoStart, -1);
    }

    public void Stop()
    {
        _Host.n<object>(DoStop, -1);
    }

    public void Dispose()
    {
        // The shared host handle and library stay loaded until Shutdown runs.
        if (_VmHandle != null)
        {
            _VmHandle.Dispose();
            _VmHandle = null;
        }
    }

    public LabelCount GetScreen(bool refresh)
    {
        return null;
    }

    public KeyValuePair<string, string>[] GetProperties(string category)
    {
        return null;
    }

    private bool QueryIsRunning()
    {
        int state;
        // Reads property 129 into state, and the error code goes to _Api.w before the bit is
        // tested.
        long error = _Api.y.Invoke(_VmHandle.a, PowerStateProperty, out state, 0);
        _Api.w(error);
        // Only bit 8 decides the result: a state of 8 or 12 means running, and 4 means not
        // running.
        return (state & PoweredOnFlag) != 0;
    }

    private object DoStart()
    {
        using (oq5.m job = new oq5.m(_Api, _Api.a1.Invoke(_VmHandle.a, oq5.s.c, 0, IntPtr.Zero, IntPtr.Zero)))
        {
            _Api.c(job);
        }
        return null;
    }

    private object DoStop()
    {
        using (oq5.m job = new oq5.m(_Api, _Api.o.Invoke(_VmHandle.a, oq5.s.c, IntPtr.Zero, IntPtr.Zero)))
        {
            _Api.c(job);
        }
        return null;
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;

namespace VisualGDB
{
    /// <summary>
    /// The port supplier that the package's debug launches name beside GDBDebugEngine (the same id
    /// AddIn.GetLaunchOptionsXml hands the debug launcher); the two must change together. The IDE
    /// asks it for the port of a launch ("$default"), on which GDBDebugEngine.LaunchSuspended
    /// starts the process.
    /// </summary>
    [ComVisible(true), Guid(IdText)]
    public class GDBPortSupplier : ComHelperBase, IDebugPortSupplier2
    {
        public const string IdText = "E50058A8-F1CD-4d42-8AC5-C4A605D0DB1E";
        public static readonly Guid Id = new Guid(IdText);

        readonly List<HostContext> m_Ports = new List<HostContext>();

        public int GetPortSupplierName(out string pbstrName)
        {
            pbstrName = "GDB";
            return VSConstants.S_OK;
        }

        public int GetPortSupplierId(out Guid pguidPortSupplier)
        {
            pguidPortSupplier = Id;
            return VSConstants.S_OK;
        }

        public int GetPort(ref Guid guidPort, out IDebugPort2 ppPort)
        {
            var id = guidPort;
            lock (m_Ports)
                ppPort = m_Ports.FirstOrDefault(p => p.GetPortId(out Guid portId) == VSConstants.S_OK && portId == id);
            return ppPort != null ? VSConstants.S_OK : VSConstants.E_FAIL;
        }

        public int EnumPorts(out IEnumDebugPorts2 ppEnum)
        {
            lock (m_Ports)
                ppEnum = new PortEnumerator { Elements = m_Ports.ToArray() };
            return VSConstants.S_OK;
        }

        public int CanAddPort()
        {
            return VSConstants.S_OK;
        }

        /// <summary>
        /// The port of the requested name; asked again for a name, the supplier gives the same port.
        /// </summary>
        public int AddPort(IDebugPortRequest2 pRequest, out IDebugPort2 ppPort)
        {
            ErrorHandler.ThrowOnFailure(pRequest.GetPortName(out string name));
            lock (m_Ports)
            {
                var port = m_Ports.FirstOrDefault(p => p.GetPortName(out string portName) == VSConstants.S_OK && portName == name);
                if (port == null)
                    m_Ports.Add(port = new ProcessEnumContainer(name, this));
                ppPort = port;
            }
            return VSConstants.S_OK;
        }

        public int RemovePort(IDebugPort2 pPort)
        {
            lock (m_Ports)
                return m_Ports.Remove(pPort as HostContext) ? VSConstants.S_OK : VSConstants.E_FAIL;
        }

        class PortEnumerator : ArrayEnumerator<IDebugPort2, HostContext, IEnumDebugPorts2>, IEnumDebugPorts2
        {
            int IEnumDebugPorts2.Next(uint celt, IDebugPort2[] rgelt, ref uint pceltFetched) => Next(celt, rgelt, ref pceltFetched);
            int IEnumDebugPorts2.Skip(uint celt) => Skip(celt);
            int IEnumDebugPorts2.Reset() => Reset();
            int IEnumDebugPorts2.Clone(out IEnumDebugPorts2 ppEnum) => Clone(out ppEnum);
            int IEnumDebugPorts2.GetCount(out uint pcelt) => GetCount(out pcelt);
        }
    }
}

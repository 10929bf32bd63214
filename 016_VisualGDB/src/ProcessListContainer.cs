using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using static VisualGDB.ComHelperBase;


internal class ProcessListContainer : HostContext
{
    /// <summary>
    /// A port of the engine (HostContext) whose processes are attached to by StartupProjectAttachLauncher.
    /// </summary>
    public ProcessListContainer(string name, IDebugPortSupplier2 supplier) : base(name, supplier)
    {
    }

    private class ProcessListEnumerator : ArrayEnumerator<IDebugProcess2, StartupProjectAttachLauncher, IEnumDebugProcesses2>, IEnumDebugProcesses2
    {
        /// <summary>
        /// Same forwarding as the snapshot enumerator, but the items come from a
        /// StartupProjectAttachLauncher source.
        /// </summary>
        int IEnumDebugProcesses2.Next(uint celt, IDebugProcess2[] rgelt, ref uint pceltFetched) => Next(celt, rgelt, ref pceltFetched);
        int IEnumDebugProcesses2.Skip(uint celt) => Skip(celt);
        int IEnumDebugProcesses2.Reset() => Reset();
        int IEnumDebugProcesses2.Clone(out IEnumDebugProcesses2 ppEnum) => Clone(out ppEnum);
        int IEnumDebugProcesses2.GetCount(out uint pcelt) => GetCount(out pcelt);
    }

    /// <summary>
    /// The command that reaches the remote host whose processes the port lists (its RemoteHost);
    /// an attach from this port debugs with it, under sudo when UseSudo is set. Set by the port's
    /// maker.
    /// </summary>
    public ZalmeZa.Commands.CommandLineAction Action;
    public bool UseSudo;
}

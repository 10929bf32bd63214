using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using ZalmeZa.Commands;
using static VisualGDB.ComHelperBase;


internal class ProcessListContainer : HostContext
{
    /// <summary>
    /// The command that reaches the remote host whose processes the port lists (its RemoteHost);
    /// an attach from this port debugs with it, under sudo when UseSudo is set.
    /// </summary>
    public readonly CommandLineAction Action;
    public readonly bool UseSudo;

    public ProcessListContainer(string name, IDebugPortSupplier2 supplier, IDebugPortNotify2 notify, CommandLineAction action, bool useSudo)
        : base(name, supplier, notify)
    {
        Action = action;
        UseSudo = useSudo;
    }

    private class ProcessListEnumerator : c<IDebugProcess2, StartupProjectAttachLauncher, IEnumDebugProcesses2>, IEnumDebugProcesses2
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
}

using Microsoft.VisualStudio.Debugger.Interop;
using static VisualGDB.ComHelperBase;


internal class ProcessEnumContainer : HostContext
{
    /// <summary>
    /// A port of the engine (HostContext) that lists its launched processes.
    /// </summary>
    public ProcessEnumContainer(string name, IDebugPortSupplier2 supplier) : base(name, supplier)
    {
    }

    // enumerator for processes
    private class ProcessEnumerator : ArrayEnumerator<IDebugProcess2, DebugHostBase, IEnumDebugProcesses2>, IEnumDebugProcesses2
    {
        /// <summary>
        /// Each explicit member forwards to the enumerator base (ComHelperBase.ArrayEnumerator) method of the same name, which supplies
        /// the enumerator's behaviour.
        /// </summary>
        int IEnumDebugProcesses2.Next(uint celt, IDebugProcess2[] rgelt, ref uint pceltFetched) => Next(celt, rgelt, ref pceltFetched);
        int IEnumDebugProcesses2.Skip(uint celt) => Skip(celt);
        int IEnumDebugProcesses2.Reset() => Reset();
        int IEnumDebugProcesses2.Clone(out IEnumDebugProcesses2 ppEnum) => Clone(out ppEnum);
        int IEnumDebugProcesses2.GetCount(out uint pcelt) => GetCount(out pcelt);
    }
}

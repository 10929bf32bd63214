using System;

namespace CppProjectEngine.CodeExplorer
{
    /// <summary>
    /// The flags that were added to (Add) or removed from a global symbol, and the object that
    /// asked for the change, so that a view can tell its own changes from others.
    /// </summary>
    public class SymbolFlagsChangedArgs : EventArgs
    {
        public readonly string SymbolID;
        public readonly GlobalSymbolFlags Flags;
        public readonly bool Add;
        public readonly object Requestor;

        public SymbolFlagsChangedArgs(string symbolID, GlobalSymbolFlags flags, bool add, object requestor)
        {
            SymbolID = symbolID;
            Flags = flags;
            Add = add;
            Requestor = requestor;
        }
    }
}

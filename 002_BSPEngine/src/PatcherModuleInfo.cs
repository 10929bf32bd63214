/*
 * Describes a patcher module: file path, symbols for async entry and buffer pointer, five
 * synchronous function names, and stack size.
 */
using System.IO;

namespace BSPEngine
{
    public struct PatcherModuleInfo
    {
        public string Path;
        public string AsyncEntryPointSymbol;
        public string BufferPointerSymbol;
        public string SyncInitFunction;
        public string SyncEraseFunction;
        public string SyncProgramFunction;
        public string SyncFillFunction;
        public string SyncCompletionFunction;
        public uint StackSize;
    }
}

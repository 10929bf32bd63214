/*
 * Disposable allocator returning TCP ports requested under variable names.
 */
using System;

namespace BSPEngine
{
    public interface ITCPPortAllocator : IDisposable
    {
        int AllocateUnusedTCPPort(string variableName);
        int AllocateUnusedTCPPort(string variableName, int preferredPort);
    }
}

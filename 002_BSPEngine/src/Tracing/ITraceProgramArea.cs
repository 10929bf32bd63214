/*
 * Disposable area with address and size whose contents are set from bytes.
 */
using System;

namespace BSPEngine.Tracing
{
    public interface ITraceProgramArea : IDisposable
    {
        ulong Address { get; }
        int Size { get; }

        void SetContents(byte[] contents);
    }
}

/*
 * Handle for one memory read: start it or run it synchronously, then after Done read the bytes,
 * per-byte states and annotations; Tag holds caller data.
 */
using System;
using VisualGDB.Interfaces.Plugins;
using VisualGDB.WPF.Qemu;
using GalleRio;

namespace VisualGDB.Interfaces.Plugins
{
    public interface IMemoryReadOperation
    {
        void Start();
        event EventHandler Done;
        byte[] Result { get; }
        ulong Address { get; }
        int SkippedBytes { get; }
        int RequestedLength { get; }
        object Tag { get; set; }
        AnnotatedMemoryRegion[] RegionAnnotations { get; }
        void Cancel();
        EditableByteState[] ByteStates { get; }
        void RunSynchronously();
    }
}

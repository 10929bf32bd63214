/*
 * Splits memory access into two interfaces. The read-only one starts asynchronous reads that
 * return an operation object. The fuller one adds synchronous writes, break-in requests, an
 * invalidation event, and links from memory ranges to watch views and annotated locations.
 */
using System;
using GalleRio;

namespace VisualGDB.Interfaces.Plugins
{
    public interface ISimpleBackgroundMemoryReader
    {
        IMemoryReadOperation ReadAsync(ulong address, int byteCount, bool useLiveEngine, bool retrieveRegionAnnotations);
    }

    public interface IBackgroundMemoryAccessor : ISimpleBackgroundMemoryReader
    {
        event EventHandler ContentsInvalidated;
        void WriteSync(ulong address, byte[] bytes, bool useLiveEngine);
        void RequestBreakIn(string message);
        void AddToVisualWatch(ulong start, int count, MemoryWindowDataWidth dataWidth, MemoryWindowDataFormat dataFormat);
        void AddToLiveVariables(ulong start, MemoryWindowDataWidth dataWidth, MemoryWindowDataFormat dataFormat);
        void GoToLocation(AnnotatedMemoryRegion annotation);
    }
}

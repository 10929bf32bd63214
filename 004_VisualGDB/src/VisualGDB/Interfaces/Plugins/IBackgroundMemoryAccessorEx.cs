/*
 * Extends the background memory accessor with address-expression evaluation, readability and
 * live-mode support checks, session-exit and readability events, per-window preferences keyed by
 * number, address width and address annotation.
 */
using GardaTec.Abstractions;
using System;
using GalleRio;

namespace VisualGDB.Interfaces.Plugins
{
    public interface IBackgroundMemoryAccessorEx : IBackgroundMemoryAccessor, ISimpleBackgroundMemoryReader
    {
        ulong EvaluateAddressExpression(string expr, bool takeAddressMode);
        bool IsContentsReadable(bool useLiveMode);
        event EventHandler ContentsReadableChanged;
        event EventHandler SessionExiting;
        bool SupportsLiveMode { get; }
        bool SupportsAnnotation { get; }
        MemoryWindowPreferences GetPreferences(int number);
        void SetPreferences(int number, MemoryWindowPreferences value);
        int AddressSizeInBytes { get; }
        string AnnotateAddress(ulong start);
    }
}

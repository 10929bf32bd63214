/*
 * Callback interface receiving trace packet fragments and critical errors.
 */
using System;

namespace BSPEngine.Tracing
{
    public interface ILowLevelTracepointClient
    {
        void TracePacketReceived(DataFragment[] fragments);
        void ReportCriticalError(Exception ex);
    }
}

/*
 * Postprocessor turning trace data fragments, from an offset, into bytes.
 */
namespace BSPEngine.Tracing
{
    public interface ITraceDataPostprocessor
    {
        string LoaderID { get; }
        int OutputSize { get; }

        byte[] PostprocessTraceData(DataFragment[] fragments, int offset);
    }
}

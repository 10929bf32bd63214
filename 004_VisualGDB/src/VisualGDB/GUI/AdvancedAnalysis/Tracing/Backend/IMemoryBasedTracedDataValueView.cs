
/*
 * Value view that turns traced data into readable memory for a given pointer size.
 */
namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend
{
    public interface IMemoryBasedTracedDataValueView : IAdvancedTracedDataValueView
    {
        ReadableMemory ToMemoryBlock(TracedData data, int pointerSize);
    }
}

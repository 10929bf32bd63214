
/*
 * Value view that can also test two traced data values for equality.
 */
namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend
{
    public interface IComparingTracedDataValueView : ITracedDataValueView
    {
        bool AreValuesEqual(TracedData left, TracedData right);
    }
}


/*
 * Scalar value view: it converts traced data to a double and formats the difference between two
 * values; ticksPerSecond defaults to 0.
 */
namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend
{
    public interface IScalarTracedDataValueView : ITracedDataValueView
    {
        string FormatDifference(TracedData oldValue, TracedData newValue, long ticksPerSecond = 0);
        double ToNumber(TracedData data);
    }
}

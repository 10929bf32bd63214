/*
 * A traceable data item view with an ID and a display name.
 */
namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend
{
    public interface ITraceableDataItemView
    {
        string ID { get; }

        string UserFriendlyName { get; }
    }
}

/*
 * Lifecycle states of a tracked task, from queued or skipped to succeeded or failed.
 */
namespace VisualGDB.Common_GUI.WPF
{
    public enum TrackableTaskStatus
    {
        Queued,
        Skipped,
        Running,
        Succeeded,
        Failed
    }

}

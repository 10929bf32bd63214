/*
 * Contract for getting an updated stack trace and the time of the last activity.
 */
using System.Diagnostics;

namespace VisualGDB.Common_GUI.WPF
{
    public interface IDeadlockInfoProvider
    {
        StackTrace GetUpdatedStackTrace();
        ElapsedTimer LastActivityTime { get; }
    }
}

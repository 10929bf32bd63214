/*
 * Defines the five states a tracked task can report: queued, skipped, running, succeeded or
 * failed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Runtime.Serialization.Json;
using VisualGDB.DeviceSupport.BSP;
using VisualGDBExtensibility;
using System.Runtime.CompilerServices;

namespace VisualGDB.Common_GUI
{
    /// <summary>
    /// Queued is 0, so an unset or default value reads as Queued.
    /// </summary>
    public enum TrackableTaskStatus
    {
        Queued,
        Skipped,
        Running,
        Succeeded,
        Failed,
    }
}

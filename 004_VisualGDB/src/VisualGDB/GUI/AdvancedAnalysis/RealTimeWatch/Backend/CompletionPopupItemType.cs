/*
 * Kinds of completion popup entries: function, thread, CPU or RTOS object.
 */
using VisualGDB.DeviceSupport.BSP;

namespace VisualGDB.GUI.AdvancedAnalysis.RealTimeWatch.Backend {
    public enum CompletionPopupItemType {
        Function,
        Thread,
        CPU,
        RTOSObject
    }
}

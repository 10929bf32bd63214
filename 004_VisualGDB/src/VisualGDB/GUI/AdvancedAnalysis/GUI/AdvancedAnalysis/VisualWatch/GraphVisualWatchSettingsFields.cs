/*
 * Bit flags that select graph watch settings fields; All combines Type and ElementCount, giving
 * the value 3.
 */
using System;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.VisualWatch
{
    [Flags]
    public enum GraphVisualWatchSettingsFields
    {
        None = 0,
        Type = 1,
        ElementCount = 2,
        All = Type | ElementCount
    }
}

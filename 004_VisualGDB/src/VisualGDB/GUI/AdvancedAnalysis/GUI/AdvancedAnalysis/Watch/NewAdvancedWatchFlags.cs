/*
 * Flags for new watches; SkipOnError gets the value 1 from its position.
 */
using System;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Watch
{
    [Flags]
    public enum NewAdvancedWatchFlags
    {
        None,
        SkipOnError,
    }
}

using System;
using VisualGDBExtensibility;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Watch
{
    /// <summary>
    /// The source lines that a debugger view marks in the code editors (the PIO debugger: where each
    /// paused state machine stands), each in its own color with a tooltip. The editors' adornments
    /// follow LocationsChanged; disposing the controller takes its marks away.
    /// </summary>
    public class CodeHighlightingController : IDisposable
    {
        public struct HighlightedSourceLocation
        {
            public System.Drawing.Color Color;
            public FileAndLine Start;
            public string Tooltip;
            /// <summary>
            /// Drawn paler: the location belongs to an older cycle than the newest one.
            /// </summary>
            public bool IsDimmed;
        }

        public HighlightedSourceLocation[] Locations { get; private set; } = new HighlightedSourceLocation[0];

        public event EventHandler LocationsChanged;

        public void SetHighlightedSourceLocations(HighlightedSourceLocation[] locations)
        {
            Locations = locations ?? new HighlightedSourceLocation[0];
            LocationsChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Dispose() => SetHighlightedSourceLocations(null);
    }
}

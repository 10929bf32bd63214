using System;
using VisualGDB.Backend.AdvancedAnalysis;

namespace VisualGDB.Integration.RaspberryPi.PIO
{
    /// <summary>
    /// A row of the PIO debugger's watch list (a state machine or a register of the block): its
    /// name, the value it shows for the cycle in view, whether the user marked it as a favorite
    /// (PioDebugger.ShowFavoritesOnly) and the per-cycle data the timeline plots.
    /// </summary>
    public class PIOWatchItemBase : GridItem, IAdvancedWatchItemWithTimedData
    {
        public PIOWatchItemBase(string text)
            : base(text)
        {
        }

        public bool IsFavorite { get; set; }

        /// <summary>
        /// The value for the cycle in view, as text; null before anything was read.
        /// </summary>
        public string ValueText { get; protected set; }

        ITimedDataSource _TimedDataSource;
        public ITimedDataSource TimedDataSource
        {
            get => _TimedDataSource;
            protected set
            {
                _TimedDataSource = value;
                TimedDataSourceChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler TimedDataSourceChanged;

        public override string ToString() => ValueText == null ? Text : Text + " = " + ValueText;
    }
}

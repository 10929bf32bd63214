using System;
using System.Windows.Media;

namespace VisualGDB.Integration.RaspberryPi.PIO
{
    /// <summary>
    /// A watch on one of the PIO block's registers as recorded for each cycle (pin directions,
    /// outputs and inputs, IRQ flags): its value in binary (bitCount digits) for the cycle in view,
    /// and a plot of it over the recorded cycles.
    /// </summary>
    public class PioRegisterWatch : PIOWatchItemBase, IPIOWatchItem
    {
        readonly ObservablePIORegister _Register;
        readonly int _BitCount;
        readonly string _Name;
        readonly ChartDataSource _Data;

        public PioRegisterWatch(PioDebugger debugger, ObservablePIORegister register, int bitCount, string name)
            : base(name ?? register.ToString())
        {
            _Register = register;
            _BitCount = bitCount;
            _Name = name ?? register.ToString();
            TimedDataSource = _Data = new ChartDataSource("No cycles recorded", Colors.SteelBlue) { DisplayStyle = ScalarDataDisplayStyleForBits(bitCount) };
        }

        static VisualGDB.Backend.AdvancedAnalysis.ScalarDataDisplayStyle ScalarDataDisplayStyleForBits(int bitCount)
            => bitCount == 1 ? VisualGDB.Backend.AdvancedAnalysis.ScalarDataDisplayStyle.BinaryGraph : VisualGDB.Backend.AdvancedAnalysis.ScalarDataDisplayStyle.Hexagon;

        /// <summary>
        /// Turns the recorded register value into the watched one (e.g. the IRQ flags out of the top byte).
        /// </summary>
        public Func<uint, uint> ValueTransform { get; set; }

        public void OnStateChanged(PIOState state, IndividualCycleData data, int absoluteCounter, bool addIndicator)
        {
            if (data.RawDataCopy == null)
                return;
            uint value = data.RawDataCopy[(int)_Register];
            if (ValueTransform != null)
                value = ValueTransform(value);
            if (_BitCount < 32)
                value &= (1u << _BitCount) - 1;
            ValueText = Convert.ToString(value, 2).PadLeft(_BitCount, '0');
            if (addIndicator)
                _Data.AddRecord((ulong)absoluteCounter * 1000, value, null);
        }

        /// <summary>
        /// The caption says how many input signals the debugger overrides (for the inputs' watch).
        /// </summary>
        public void RecalculateOverrides(PioDebugger debugger)
        {
            int count = debugger.SignalOverrideCount;
            Text = count == 0 ? _Name : string.Format("{0} ({1} overridden)", _Name, count);
        }
    }
}

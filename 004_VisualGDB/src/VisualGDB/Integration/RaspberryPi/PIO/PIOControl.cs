using VisualGDBExtensibility;

namespace VisualGDB.Integration.RaspberryPi.PIO
{
    /// <summary>
    /// One state machine of a PIO block as the debugger shows it: what it is doing (Activity), where
    /// it stood in the cycle in view (ExecutionController) and its row in the watch list.
    /// </summary>
    public class PIOControl : ObservableBase
    {
        public readonly PioDebugger Debugger;
        public readonly int SMID;
        readonly StateMachineWatch _WatchItem;
        public PIOWatchItemBase WatchItem => _WatchItem;
        public readonly ExecutionState ExecutionController;

        /// <summary>
        /// The project's PIO programs, to show the program counter as a source line; null for none.
        /// </summary>
        public PioProgramMap Programs { get; set; }

        public PIOControl(PioDebugger debugger, int smID)
        {
            Debugger = debugger;
            SMID = smID;
            ExecutionController = new ExecutionState(this);
            _WatchItem = new StateMachineWatch("SM#" + smID);
        }

        StateMachineActivity _Activity;
        public StateMachineActivity Activity
        {
            get => _Activity;
            set
            {
                if (_Activity == value)
                    return;
                _Activity = value;
                OnPropertyChanged(nameof(Activity));
            }
        }

        /// <summary>
        /// Shows the state machine as the cycle left it; returns whether the state machine took part
        /// in the cycle. addIndicator: the cycle was just recorded (its PC goes to the plot).
        /// </summary>
        public bool UpdateAndReturnHighlightingState(IndividualCycleData.StateMachineState state, int absoluteCounter, bool addIndicator)
        {
            ExecutionController.PC = state.PC;
            ExecutionController.Instruction = state.Instruction;
            ExecutionController.Stalled = state.Stalled;
            _WatchItem.Show(state, absoluteCounter, addIndicator);
            OnPropertyChanged(nameof(ExecutionController));
            return state.Active;
        }

        /// <summary>
        /// The state machine's program counter and instruction in the cycle in view.
        /// </summary>
        public class ExecutionState
        {
            readonly PIOControl _Owner;
            public uint PC;
            public uint Instruction;
            public bool Stalled;

            public ExecutionState(PIOControl owner)
            {
                _Owner = owner;
            }

            /// <summary>
            /// The .pio line of the instruction at PC, found among the owner's Programs by the state
            /// machine's wrap bounds (SMx_EXECCTRL: WRAP_TOP in bits 16:12, WRAP_BOTTOM in 11:7); no
            /// location when no program fits.
            /// </summary>
            public FileAndLine SourceLocation
            {
                get
                {
                    var programs = _Owner.Programs;
                    if (programs == null)
                        return new FileAndLine(null, -1);
                    uint execCtrl = _Owner.Debugger.ReadRegister(CycleReconstructor.SM0_EXECCTRL + _Owner.SMID * CycleReconstructor.SMStride);
                    return programs.Locate(PC, (execCtrl >> 7) & 0x1F, (execCtrl >> 12) & 0x1F, Instruction);
                }
            }

            public override string ToString() => string.Format("PC = {0}, instruction = 0x{1:x4}{2}", PC, Instruction, Stalled ? " (stalled)" : "");
        }

        class StateMachineWatch : PIOWatchItemBase
        {
            readonly ChartDataSource _Data = new ChartDataSource("No cycles recorded", System.Windows.Media.Colors.DarkOrange);

            public StateMachineWatch(string text)
                : base(text)
            {
                TimedDataSource = _Data;
            }

            public void Show(IndividualCycleData.StateMachineState state, int absoluteCounter, bool addIndicator)
            {
                ValueText = state.Active ? string.Format("PC = {0}, instruction = 0x{1:x4}{2}", state.PC, state.Instruction, state.Stalled ? " (stalled)" : "") : "not stepped";
                if (addIndicator && state.Active)
                    _Data.AddRecord((ulong)absoluteCounter * 1000, state.PC, null);
            }
        }
    }
}

namespace VisualGDB.Integration.RaspberryPi.PIO
{
    /// <summary>
    /// The state of one PIO block recorded for one cycle of the debugger's history (CycleReconstructor).
    /// </summary>
    public struct IndividualCycleData
    {
        /// <summary>
        /// The block's registers at the end of the cycle, indexed by ObservablePIORegister.
        /// </summary>
        public uint[] RawDataCopy;
        /// <summary>
        /// One entry per state machine of the block, indexed by its number.
        /// </summary>
        public StateMachineState[] ForSM;
        public PioStepOutcome Result;

        public IndividualCycleData(uint[] rawData, StateMachineState[] forSM, PioStepOutcome result)
        {
            RawDataCopy = rawData;
            ForSM = forSM;
            Result = result;
        }

        /// <summary>
        /// Where one state machine stood at the end of the cycle.
        /// </summary>
        public struct StateMachineState
        {
            /// <summary>
            /// False for a state machine that the cycle did not step (not in the mask).
            /// </summary>
            public bool Active;
            /// <summary>
            /// SMx_ADDR: the address of the instruction it runs next.
            /// </summary>
            public uint PC;
            /// <summary>
            /// SMx_INSTR: the instruction at PC.
            /// </summary>
            public uint Instruction;
            /// <summary>
            /// The instruction it was made to run did not complete (SMx_EXECCTRL.EXEC_STALLED).
            /// </summary>
            public bool Stalled;
        }
    }
}

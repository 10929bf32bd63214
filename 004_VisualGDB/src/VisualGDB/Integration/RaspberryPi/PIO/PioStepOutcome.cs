namespace VisualGDB.Integration.RaspberryPi.PIO
{
    /// <summary>
    /// How a recorded PIO cycle came about (IndividualCycleData.Result).
    /// </summary>
    public enum PioStepOutcome
    {
        /// <summary>
        /// The state machines were stopped by the debugger; the entry holds their state at that point.
        /// </summary>
        Halted,
        /// <summary>
        /// The debugger (re)started the state machines from the entry's state.
        /// </summary>
        Started,
        /// <summary>
        /// Each stepped state machine ran its instruction to the end.
        /// </summary>
        Stepped,
        /// <summary>
        /// An instruction did not complete (a WAIT, a blocking PUSH/PULL or an IRQ wait stalls): the
        /// state machine stays at it.
        /// </summary>
        Timeout,
    }
}

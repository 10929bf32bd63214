namespace VisualGDB.Integration.RaspberryPi.PIO
{
    /// <summary>
    /// What a PIO state machine is doing as the debugger sees it: Unavailable while the CPU runs
    /// (its registers are not followed then), else Paused by the debugger, Running or Disabled.
    /// </summary>
    public enum StateMachineActivity
    {
        Unavailable,
        Disabled,
        Running,
        Paused,
    }
}

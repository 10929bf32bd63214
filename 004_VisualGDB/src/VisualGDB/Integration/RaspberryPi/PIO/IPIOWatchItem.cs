namespace VisualGDB.Integration.RaspberryPi.PIO
{
    /// <summary>
    /// A PIO watch that follows the debugger: told of each state change and of each cycle that is
    /// recorded (addIndicator) or shown again from the history.
    /// </summary>
    public interface IPIOWatchItem
    {
        void OnStateChanged(PIOState state, IndividualCycleData data, int absoluteCounter, bool addIndicator);
    }
}

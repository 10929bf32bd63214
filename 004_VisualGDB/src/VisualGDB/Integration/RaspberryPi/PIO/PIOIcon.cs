namespace VisualGDB.Integration.RaspberryPi.PIO
{
    /// <summary>
    /// None is 0, so a default-initialized icon reads as None.
    /// </summary>
    public enum PIOIcon
    {
        None,
        Paused,
        Running,
        Cancel,
    }
}

namespace BSPEngine
{
    /// <summary>
    /// Known defects of a device (MCU.Bugs) that the projects made for it work around.
    /// </summary>
    public class MCUBugs
    {
        /// <summary>
        /// Code built without optimization does not run correctly on the device, so the debug
        /// configuration of a new MSBuild project uses the lowest optimization that keeps
        /// debugging usable (-Og) instead of none (-O0).
        /// </summary>
        public bool RequiresMinimalOptimization;
    }
}

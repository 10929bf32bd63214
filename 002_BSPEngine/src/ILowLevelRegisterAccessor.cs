namespace BSPEngine
{
    /// <summary>
    /// Reads a single 32-bit value at a physical address, bypassing the live memory evaluator.
    /// </summary>
    public interface ILowLevelRegisterAccessor
    {
        /// <summary>
        /// Can be used to read e.g. the IDCODE register or other similar 
        /// device-specific registers. 
        /// </summary>
        uint ReadHardwareRegister(ulong address);
    }
}

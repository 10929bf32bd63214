namespace VisualGDB.ExternalProjectSubsystems.Embedded.mbed
{
    /// <summary>
    /// How the tests of an mbed project are run on the board over its serial port.
    /// </summary>
    public class MbedUnitTestSettings
    {
        /// <summary>
        /// Seconds to wait for the test binary to answer the host's sync before the board is reset
        /// (the debug session's reset command) and synced again; 0 for the default of 10.
        /// </summary>
        public int SyncTimeout;
    }
}

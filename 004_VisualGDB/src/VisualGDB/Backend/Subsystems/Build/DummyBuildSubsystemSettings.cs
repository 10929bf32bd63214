namespace VisualGDB.Backend.Subsystems.Build
{
    /// <summary>
    /// Build settings of a project that is not built (DummyBuildSubsystem): a binary built
    /// elsewhere is debugged as it is, with the toolchain that the settings name.
    /// </summary>
    public class DummyBuildSubsystemSettings : BuildSubsystemSettingsWithToolchain
    {
        /// <summary>
        /// The full path of the binary that is debugged.
        /// </summary>
        public string AbsoluteTargetPath;
    }
}

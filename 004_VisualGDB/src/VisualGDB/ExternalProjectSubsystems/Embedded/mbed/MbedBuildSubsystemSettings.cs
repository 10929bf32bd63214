using VisualGDB.Backend.Subsystems;

namespace VisualGDB.ExternalProjectSubsystems.Embedded.mbed
{
    /// <summary>
    /// The build settings of an mbed project: the mbed OS checkout that several projects share
    /// (null for the project's own mbed-os folder) and the source directories built beside the
    /// project's own, and the changes it makes to the profile's flags; the toolchain that mbed
    /// builds with is the base's.
    /// </summary>
    public class MbedBuildSubsystemSettings : BuildSubsystemSettingsWithToolchain
    {
        /// <summary>
        /// May hold $(ProjectDir) or be relative to the project directory.
        /// </summary>
        public string SharedCheckout;
        public string[] ExtraSourceDirectories;

        /// <summary>
        /// The project's changes to the mbed profile's flags (null: none).
        /// </summary>
        public MbedProfile.FlagsDelta BuildFlags;
    }
}

using System.Xml.Serialization;

namespace VisualGDB.Backend.Subsystems.Build
{
    /// <summary>
    /// The build settings of a project built by the user's own commands (CustomBuildSubsystemPlugin,
    /// "com.visualgdb.build.custom"): only the toolchain, as VisualGDB does not see the build.
    /// </summary>
    [XmlType("com.visualgdb.build.custom")]
    public class BasicCustomBuildSubsystemSettings : BuildSubsystemSettingsWithToolchain
    {
    }
}

using System.Xml.Serialization;

namespace VisualGDB.Backend.Subsystems.Project
{
    /// <summary>
    /// Settings of a project built and run on this Windows machine (WindowsSubsystemFactory,
    /// "com.visualgdb.project.windows"): only the common project settings, such as the source
    /// directories that the toolchain maps.
    /// </summary>
    [XmlType("com.visualgdb.project.windows")]
    public class WindowsProjectSubsystemSettings : ProjectSubsystemSettingsBase
    {
    }
}

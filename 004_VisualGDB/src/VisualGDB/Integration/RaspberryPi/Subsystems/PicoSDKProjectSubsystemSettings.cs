using System.Xml.Serialization;
using VisualGDB.ExternalProjectSubsystems.Embedded;

namespace VisualGDB.Integration.RaspberryPi.Subsystems
{
    /// <summary>
    /// Settings of a PicoSDK project (the Pico SDK project subsystem, PicoSDKSubsystem): the SDK,
    /// board and frameworks are in the CMake project mode's PicoSDKSettingsExtension, so only the
    /// common embedded settings are here. The IDE starts the PIO debugger window for sessions of
    /// projects with these settings. The XML type name is part of the saved project format.
    /// </summary>
    [XmlType("com.visualgdb.project.external.raspberry_pi.pico")]
    public class PicoSDKProjectSubsystemSettings : ExternalEmbeddedProjectSubsystemSettings
    {
    }
}

/*
 * Holds the Pico SDK options stored inside the CMake project-mode settings and serialized as XML
 * under a fixed type name. The build and MCU setup read the SDK, board, frameworks, platform and
 * deoptimisation flag from it.
 */
using System.Xml.Serialization;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.GUI.Portable.PropertyPages.Embedded;
using VisualGDB.Integration.RaspberryPi.Tools;

namespace VisualGDB.Integration.RaspberryPi.Subsystems
{
    [XmlType("com.visualgdb.project.external.raspberry_pi.pico.extension.cmake")]
    public class PicoSDKSettingsExtension : ICMakeProjectModeSettingsExtension
    {
        public PicoSDKReference SDK;
        public PicoSDKConfiguration Configuration;
        public ConfiguredFrameworkSet ReferencedFrameworks;
        public string PicoPlatform;
        /// <summary>
        /// Defaults to true, so PICO_DEOPTIMIZED_DEBUG is set unless the user turns it off.
        /// </summary>
        public bool UnoptimizeDebugBuilds = true;
    }
}

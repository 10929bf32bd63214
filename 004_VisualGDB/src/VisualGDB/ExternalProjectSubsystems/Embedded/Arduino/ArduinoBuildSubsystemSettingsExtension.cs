using System.Xml.Serialization;
using VisualGDB.Backend.Subsystems;
using BSPEngine;

namespace VisualGDB.ExternalProjectSubsystems.Embedded.Arduino
{
    /// <summary>
    /// This name identifies the extension in serialized XML, so changing it stops saved settings
    /// from loading back.
    /// </summary>
    [XmlType("com.visualgdb.build.external.arduino.extension")]
    public class ArduinoBuildSubsystemSettingsExtension : BuildSubsystemSettingsExtensionBase
    {
		public string BoardID;
        /// <summary>
        /// Optionally specifies the list of Arduino components that must be built with debugging symbols and without optimizations.
        /// </summary>
        public ArduinoComponentType DebugUnoptimizedComponentTypes = ArduinoComponentType.Sketch;
        /// <summary>
        /// Optionally specifies the COM port for upload and debugging.
        /// </summary>
        public string COMPort;
        /// <summary>
        /// Tool path overrides stored as key/value pairs, because XML serialization cannot write a
        /// dictionary.
        /// </summary>
        public PropertyDictionary.KeyValue[] ExplicitToolPaths;
        /// <summary>
        /// Optionally specifies an extra set of command-line arguments for the compiler and linker.
        /// </summary>
        public string[] ExtraBuildArgs; 

        public PropertyDictionary Properties;
    }
}

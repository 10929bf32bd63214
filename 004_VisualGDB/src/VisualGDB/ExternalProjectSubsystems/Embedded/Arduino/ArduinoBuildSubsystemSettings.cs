using System.Xml.Serialization;
using VisualGDB.Backend.Subsystems;

namespace VisualGDB.ExternalProjectSubsystems.Embedded.Arduino
{
    /// <summary>
    /// The build settings of an Arduino project (named like its extension
    /// "com.visualgdb.build.external.arduino.extension", which holds the board and COM port): where
    /// the build output goes, the project's own library directories, extra compiler flags and
    /// whether the SPIFFS partition image is built with the sketch.
    /// </summary>
    [XmlType("com.visualgdb.build.external.arduino")]
    public class ArduinoBuildSubsystemSettings : BuildSubsystemSettingsBase
    {
        /// <summary>
        /// Relative to the project directory; the output file is the main sketch's name with .elf.
        /// </summary>
        public string OutputSubdirectory = "Output";

        /// <summary>
        /// Searched after the global library directories of the Arduino settings; relative paths
        /// are relative to the project directory.
        /// </summary>
        public string[] AdditionalLibraryDirectories;

        public string[] ExtraCompilerFlags;

        /// <summary>
        /// Passed to the link of the sketch (the arduino_ldflags property rule edits them).
        /// </summary>
        public string[] ExtraLinkerFlags;

        public bool AutoBuildSPIFFSPartition;
    }
}

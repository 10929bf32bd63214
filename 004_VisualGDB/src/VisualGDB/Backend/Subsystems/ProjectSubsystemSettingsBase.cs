/*
 * Holds XML-serializable subsystem settings: a common settings file, custom source directories and
 * an SPIFFS auto-program flag.
 */
using BSPEngine;
using System.Xml.Serialization;
using VisualGDBProjectHelpers;

namespace VisualGDB.Backend.Subsystems
{
    public class ProjectSubsystemSettingsBase
    {
        public string CommonSettingsFile;
        /// <summary>
        /// XmlSerializer skips this field, so it is never saved and stays null after
        /// deserialization.
        /// </summary>
        [XmlIgnore]
        public ProjectSubsystemSettingsExtensionBase Extension;
        public SourceDirMapping CustomSourceDirectories = new SourceDirMapping();
        public bool AutoProgramSPIFFSPartition = true;
    }
}

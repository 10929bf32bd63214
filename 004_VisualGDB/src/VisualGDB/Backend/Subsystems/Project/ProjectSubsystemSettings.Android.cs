/*
 * Android project settings, serialized under a fixed XML type name, with the project path
 * defaulting to $(ProjectDir).
 */
using System.Xml.Serialization;

namespace VisualGDB.Backend.Subsystems.Project
{
    [XmlType("com.visualgdb.project.android")]
    public class AndroidProjectSubsystemSettings : ProjectSubsystemSettingsBase
    {
        public string AndroidProjectPath = "$(ProjectDir)";
    }
}

/*
 * Empty serializable base; XmlInclude registers both derived types for XmlSerializer.
 */
using System.Xml.Serialization;
using VisualGDB.Backend.Subsystems;

[XmlInclude(typeof(CMakeSpecificIDEInfo)), XmlInclude(typeof(ExternalEmbeddedSpecificIDEInfo))]
public abstract class SpecificIDEInfoBase
{
}

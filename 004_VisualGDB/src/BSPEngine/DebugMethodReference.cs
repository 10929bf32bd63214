using System.Xml;
using System.Xml.Serialization;

namespace BSPEngine
{
	/// <summary>
	/// Names the debug method that a project, a template or a FLASH patcher test uses, by the
	/// method's ID. A default value names no method (null ID).
	/// </summary>
	public struct DebugMethodReference
	{
		public string ID;

		/// <summary>
		/// The settings chosen for the method, as written (a key/value list, or an object named by
		/// its xsi:type); null when none were chosen.
		/// </summary>
		[XmlAnyElement("Configuration")]
		public XmlElement Configuration;
	}
}

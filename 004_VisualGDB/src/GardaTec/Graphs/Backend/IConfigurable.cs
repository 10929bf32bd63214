using System;
using System.Xml;

namespace GardaTec.Graphs.Backend
{
	/// <summary>
	/// The session behind one graph node: it keeps the node's plotting style, saved with the node
	/// as XML, and offers an editor for it.
	/// </summary>
	public interface IConfigurable
	{
		event EventHandler ConfigurationChanged;

		/// <summary>
		/// The editor of this session's settings, shown beside the node.
		/// </summary>
		object CreateLinkedConfigurator();

		XmlNode ExportConfiguration(string elementName);
	}
}

using System.Xml;

namespace GardaTec.Graphs.Backend
{
	/// <summary>
	/// Makes the series sessions of graph nodes: from a variable's expression (a node of a graph
	/// sheet) or from a debugger value (a graph shown in the watch details).
	/// </summary>
	public interface ConfiguratorFactory
	{
		/// <summary>
		/// otherSessions are the sessions of the other nodes of the same sheet.
		/// </summary>
		IConnectionScope CreateConfigurator(LocalizedString expression, string grapherID, XmlNode style, IConfigurable[] otherSessions);

		IConnectionScope CreateScope(DataNode node, string grapherID);
	}
}

using System.Xml;

namespace ZalmeZa.Debugging.Recording
{
	/// <summary>
	/// A saved graph preset: its name and bands, each band with the variables plotted in it.
	/// </summary>
	public class DebuggerExpressionGraph
	{
		public string Name;
		public DebuggerGraphBand[] Bands;

		public class DebuggerGraphBand
		{
			public GraphVariableNode[] Nodes;
		}

		/// <summary>
		/// One plotted variable: its expression, the kind of series that plots it, and the
		/// plotting style that its session exported.
		/// </summary>
		public class GraphVariableNode
		{
			public LocalizedString Expression;
			public string GrapherID;
			public XmlNode Style;
		}
	}
}

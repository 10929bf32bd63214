using System.Linq;
using System.Xml.Serialization;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Formatting
{
	/// <summary>
	/// A variable (or member of one) as recorded in a trace event.
	/// </summary>
	public class RecordedVariableNode
	{
		public readonly string Name;
		public readonly string TypeName;
		/// <summary>
		/// The recorded bytes; null for a node with no data of its own (an array, an unreadable
		/// pointer target).
		/// </summary>
		public readonly byte[] RawValue;
		public readonly string Value;
		public readonly RecordedVariableNode[] Children;

		public RecordedVariableNode(string name, string typeName, byte[] rawValue, string value, RecordedVariableNode[] children)
		{
			Name = name;
			TypeName = typeName;
			RawValue = rawValue;
			Value = value;
			Children = children ?? new RecordedVariableNode[0];
		}

		/// <summary>
		/// The node's name, type and value with those of its children, as a serializable tree.
		/// </summary>
		public Snapshot MakeSnapshot()
		{
			return new Snapshot { Name = Name, TypeName = TypeName, Value = Value, Children = Children.Select(c => c.MakeSnapshot()).ToArray() };
		}

		public class Snapshot
		{
			[XmlAttribute]
			public string Name;
			[XmlAttribute]
			public string TypeName;
			[XmlAttribute]
			public string Value;
			public Snapshot[] Children;
		}

		public override string ToString() => Name + " = " + Value;
	}
}

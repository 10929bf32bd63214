using System;

namespace ZalmeZa.Parsing.SemanticOutline
{
	/// <summary>
	/// The name of an outline node among its siblings: its kind when it has one ("namespace",
	/// "#define"), its name, and a suffix that tells apart nodes that share both. The fields are
	/// writable so that saved references (XML) read back.
	/// </summary>
	public struct LocalVisitableNodeName : IEquatable<LocalVisitableNodeName>
	{
		public string NodeType;
		public string Name;
		public VisitableNameFlags Flags;
		public string Suffix;

		public LocalVisitableNodeName(string nodeType, string name, VisitableNameFlags flags = VisitableNameFlags.None, string suffix = null)
		{
			NodeType = nodeType;
			Name = name;
			Flags = flags;
			Suffix = suffix;
		}

		/// <summary>
		/// Flags only change how the name is shown, so two names that differ in flags alone are equal.
		/// </summary>
		public bool Equals(LocalVisitableNodeName other)
		{
			return NodeType == other.NodeType && Name == other.Name && Suffix == other.Suffix;
		}

		public override bool Equals(object obj)
		{
			return obj is LocalVisitableNodeName other && Equals(other);
		}

		public override int GetHashCode()
		{
			return ((NodeType?.GetHashCode() ?? 0) * 397) ^ (Name?.GetHashCode() ?? 0) ^ (Suffix?.GetHashCode() ?? 0);
		}

		/// <summary>
		/// For example "#define MAX", or "f()" for a function.
		/// </summary>
		public override string ToString()
		{
			string text = Name + Suffix;
			if ((Flags & VisitableNameFlags.IsFunction) != 0)
				text += "()";
			return NodeType == null ? text : NodeType + " " + text;
		}
	}
}

using System;
using System.Linq;

namespace ZalmeZa.Parsing.SemanticOutline
{
	/// <summary>
	/// Finds an outline node again in a later outline of the same file: the names of the node and
	/// of its parents, outermost first. A default reference (no names) stands for no node.
	/// </summary>
	public struct VisitableNodeReference : IEquatable<VisitableNodeReference>
	{
		public LocalVisitableNodeName[] Path;

		public VisitableNodeReference(LocalVisitableNodeName[] path)
		{
			Path = path;
		}

		public bool IsValid => Path != null && Path.Length > 0;

		/// <summary>
		/// The node's own name, without its parents.
		/// </summary>
		public string PrimaryName => IsValid ? Path[Path.Length - 1].Name : null;

		public bool Equals(VisitableNodeReference other)
		{
			if (!IsValid || !other.IsValid)
				return IsValid == other.IsValid;
			return Path.SequenceEqual(other.Path);
		}

		public override bool Equals(object obj)
		{
			return obj is VisitableNodeReference other && Equals(other);
		}

		public override int GetHashCode()
		{
			int hash = 0;
			foreach (var name in Path ?? new LocalVisitableNodeName[0])
				hash = hash * 31 + name.GetHashCode();
			return hash;
		}

		public override string ToString()
		{
			return IsValid ? string.Join("::", Path.Select(p => p.ToString())) : "";
		}
	}
}

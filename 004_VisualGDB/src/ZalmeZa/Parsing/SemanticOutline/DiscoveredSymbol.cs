using System;
using ZalmeZa.Documents;

namespace ZalmeZa.Parsing.SemanticOutline
{
	/// <summary>
	/// Identifies a scope whatever its mode and origin: the file, and the node in it (none for the
	/// whole file). Two scopes of the same node have equal keys.
	/// </summary>
	public struct DiscoveredSymbol : IEquatable<DiscoveredSymbol>
	{
		public DocumentPath FilePath;
		public VisitableNodeReference Node;

		public DiscoveredSymbol(DocumentPath filePath, VisitableNodeReference node)
		{
			FilePath = filePath;
			Node = node;
		}

		public PersistentScope ToScope(int addedAtStep, ReferencedNodeQuotingMode mode, PersistentScopeOrigin origin)
		{
			return new PersistentScope(FilePath, addedAtStep, Node, mode) { Origin = origin };
		}

		public bool Equals(DiscoveredSymbol other)
		{
			return FilePath == other.FilePath && Node.Equals(other.Node);
		}

		public override bool Equals(object obj)
		{
			return obj is DiscoveredSymbol other && Equals(other);
		}

		public override int GetHashCode()
		{
			return FilePath.GetHashCode() * 397 ^ Node.GetHashCode();
		}

		public static bool operator ==(DiscoveredSymbol a, DiscoveredSymbol b) => a.Equals(b);
		public static bool operator !=(DiscoveredSymbol a, DiscoveredSymbol b) => !a.Equals(b);
	}
}

using System;

namespace ZalmeZa.Documents
{
	/// <summary>
	/// The path of a document, local or on a remote target. TargetID names the target (null for a
	/// local file). Local paths compare without case; remote paths with case unless the target says
	/// otherwise.
	/// </summary>
	public struct DocumentPath : IEquatable<DocumentPath>
	{
		public readonly string FullPath;
		public readonly string TargetID;

		/// <summary>
		/// Whether the target's file system tells names apart by case; null when not known.
		/// </summary>
		public readonly bool? IsCaseSensitive;

		public DocumentPath(string fullPath, string targetID = null, bool? isCaseSensitive = null)
		{
			FullPath = fullPath;
			TargetID = targetID;
			IsCaseSensitive = isCaseSensitive;
		}

		public bool IsValid => FullPath != null;

		public bool IsLocal => TargetID == null;

		bool CompareWithCase => IsCaseSensitive ?? (TargetID != null);

		public bool Equals(DocumentPath other)
		{
			if (TargetID != other.TargetID)
				return false;
			var comparison = (CompareWithCase || other.CompareWithCase) ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
			return string.Equals(FullPath, other.FullPath, comparison);
		}

		public override bool Equals(object obj) => obj is DocumentPath other && Equals(other);

		public override int GetHashCode()
		{
			// Upper-cased, so that paths equal without case also hash alike.
			return (FullPath?.ToUpperInvariant().GetHashCode() ?? 0) ^ (TargetID?.GetHashCode() ?? 0);
		}

		public static bool operator ==(DocumentPath left, DocumentPath right) => left.Equals(right);

		public static bool operator !=(DocumentPath left, DocumentPath right) => !left.Equals(right);

		/// <summary>
		/// The path alone for a local file; "target:path" for a remote one.
		/// </summary>
		public override string ToString()
		{
			return TargetID == null ? FullPath : TargetID + ":" + FullPath;
		}
	}
}

using System;

namespace ZalmeZa.Documents
{
	/// <summary>
	/// A document path in the one form that a set or a dictionary keys it by: the target and the
	/// path with '/' separators, upper-cased where the path compares without case, so two paths
	/// that DocumentPath counts as equal give the same key.
	/// </summary>
	public struct CanonicalDocumentPath : IEquatable<CanonicalDocumentPath>
	{
		readonly string _Key;

		public readonly DocumentPath Path;

		CanonicalDocumentPath(DocumentPath path, string key)
		{
			Path = path;
			_Key = key;
		}

		public static CanonicalDocumentPath Make(DocumentPath path)
		{
			string fullPath = path.FullPath?.Replace('\\', '/');
			bool withCase = path.IsCaseSensitive ?? (path.TargetID != null);
			if (fullPath != null && !withCase)
				fullPath = fullPath.ToUpperInvariant();
			return new CanonicalDocumentPath(path, path.TargetID + "|" + fullPath);
		}

		public bool Equals(CanonicalDocumentPath other) => string.Equals(_Key, other._Key, StringComparison.Ordinal);

		public override bool Equals(object obj) => obj is CanonicalDocumentPath other && Equals(other);

		public override int GetHashCode() => _Key?.GetHashCode() ?? 0;

		public override string ToString() => Path.ToString();
	}
}

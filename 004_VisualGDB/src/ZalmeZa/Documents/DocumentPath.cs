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

		/// <summary>
		/// The last component of the path, after the last '/' or '\' (remote paths use '/', local
		/// ones either); null without a path.
		/// </summary>
		public string FileName
		{
			get
			{
				if (FullPath == null)
					return null;
				return FullPath.Substring(FullPath.LastIndexOfAny(Separators) + 1);
			}
		}

		/// <summary>
		/// The file name's extension with its dot ("" without one; a leading dot starts no extension).
		/// </summary>
		public string Extension
		{
			get
			{
				string name = FileName;
				int dot = name?.LastIndexOf('.') ?? -1;
				return dot > 0 ? name.Substring(dot) : "";
			}
		}

		public string NameWithoutExtension
		{
			get
			{
				string name = FileName;
				return name?.Substring(0, name.Length - Extension.Length);
			}
		}

		static readonly char[] Separators = { '/', '\\' };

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

using System;

/// <summary>
/// A source file path as a dictionary key: local (Windows) paths compare without regard to case,
/// Unix paths of remote machines compare exactly.
/// </summary>
public struct FileKey : IEquatable<FileKey>
{
	public readonly string Path;

	FileKey(string path)
	{
		Path = path;
	}

	public static FileKey FromPath(string path) => new FileKey(path ?? "");

	StringComparer Comparer => PathUtilities2.IsUnixPath(Path) ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;

	public bool Equals(FileKey other) => Comparer.Equals(Path ?? "", other.Path ?? "");

	public override bool Equals(object obj) => obj is FileKey other && Equals(other);

	public override int GetHashCode() => Comparer.GetHashCode(Path ?? "");
}

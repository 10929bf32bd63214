using System;

/// <summary>
/// A place in a source file that a build log line names: the path as resolved on this machine,
/// the path as the tool printed it, and the 0-based line and column.
/// </summary>
public struct LogSource : IEquatable<LogSource>
{
	public readonly string sFile;
	public readonly string file;
	public readonly int Line;
	public readonly int Column;

	public LogSource(string resolvedPath, string originalPath, int line, int column)
	{
		sFile = resolvedPath;
		file = originalPath;
		Line = line;
		Column = column;
	}

	/// <summary>
	/// A default LogSource names no file and is not valid.
	/// </summary>
	public bool bValid => sFile != null || file != null;

	public bool IsValid => bValid;

	public bool Equals(LogSource other) => sFile == other.sFile && file == other.file && Line == other.Line && Column == other.Column;

	public override bool Equals(object obj) => obj is LogSource other && Equals(other);

	public override int GetHashCode() => ((sFile ?? file)?.GetHashCode() ?? 0) ^ (Line * 397) ^ Column;

	/// <summary>
	/// The form that the IDE's output window recognizes: "file(line,column)", 1-based.
	/// </summary>
	public override string ToString()
	{
		if (!bValid)
			return "";
		if (Line < 0)
			return sFile ?? file;
		if (Column < 0)
			return string.Format("{0}({1})", sFile ?? file, Line + 1);
		return string.Format("{0}({1},{2})", sFile ?? file, Line + 1, Column + 1);
	}
}

using System;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;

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

	public LogSource(DocumentPath path, string originalPath, int line, int column)
		: this(path.FullPath, originalPath, line, column)
	{
	}

	/// <summary>
	/// The file as the message list and the editor open it (the resolved path, else the printed
	/// one).
	/// </summary>
	public DocumentPath Document => new DocumentPath(sFile ?? file);

	public DocumentPath Path => Document;

	public SourceCoordinates Position => new SourceCoordinates(Line, Column);

	public SourceCoordinates Location => Position;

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

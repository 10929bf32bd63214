using ZalmeZa.Editor.Coordinates;

/// <summary>
/// A point that the outline parser records for the start or end of a block: a line and a column.
/// Empty (invalid coordinates) marks a point that is not known yet.
/// </summary>
public struct SourcePoint
{
	public readonly SourceCoordinates Coordinates;

	public static readonly SourcePoint Empty = new SourcePoint(SourceCoordinates.Invalid);

	public SourcePoint(SourceCoordinates coordinates)
	{
		Coordinates = coordinates;
	}

	public SourcePoint(SourceText.SourceLine line, int column)
		: this(new SourceCoordinates(line.Line, column))
	{
	}

	public bool IsValid => Coordinates.IsValid;

	/// <summary>
	/// The end of the line's text, before its line break. A default line (no text) gives Empty.
	/// </summary>
	public static SourcePoint EndOfLine(SourceText.SourceLine line)
	{
		if (line.Text == null)
			return Empty;
		return new SourcePoint(line, line.Text.TrimEnd('\r', '\n').Length);
	}

	public SourcePoint Offset(int delta)
	{
		return new SourcePoint(Coordinates.WithCharDelta(delta));
	}

	public override string ToString()
	{
		return Coordinates.ToString();
	}
}

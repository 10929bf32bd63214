using System.Collections.Generic;
using ZalmeZa.Editor.Coordinates;

/// <summary>
/// Follows positions through the edits made to a buffer since its annotations were computed
/// (OverLineTagger.OverLineEntry, for annotations of generated text such as disassembly): each
/// change is recorded as the range it replaced and the end of the text that replaced it, and a
/// position is moved between the annotated text and the current one by replaying them.
/// </summary>
public class AdornmentTracker
{
	/// <summary>
	/// Where a position that falls inside changed text goes: to the start of the change
	/// (LineBegin) or to its end (LineEnd).
	/// </summary>
	public enum PositionBias
	{
		LineBegin,
		LineEnd,
	}

	struct Change
	{
		public SourceCoordinates Start;
		public SourceCoordinates OldEnd;
		public SourceCoordinates NewEnd;
	}

	readonly List<Change> _Changes = new List<Change>();

	/// <summary>
	/// Records that the text from oldStart to oldEnd was replaced by text ending at newEnd.
	/// </summary>
	public void OnTextChanged(SourceCoordinates oldStart, SourceCoordinates oldEnd, SourceCoordinates newEnd)
	{
		_Changes.Add(new Change { Start = oldStart, OldEnd = oldEnd, NewEnd = newEnd });
	}

	/// <summary>
	/// Moves position from the annotated text into the current one (toCurrentText), or from the
	/// current text back into the annotated one.
	/// </summary>
	public void Track(ref SourceCoordinates position, bool toCurrentText, PositionBias bias)
	{
		if (toCurrentText)
		{
			for (int i = 0; i < _Changes.Count; i++)
				position = Map(position, _Changes[i].Start, _Changes[i].OldEnd, _Changes[i].NewEnd, bias);
		}
		else
		{
			for (int i = _Changes.Count - 1; i >= 0; i--)
				position = Map(position, _Changes[i].Start, _Changes[i].NewEnd, _Changes[i].OldEnd, bias);
		}
	}

	/// <summary>
	/// Maps a position across one change whose text from start to fromEnd became text from start
	/// to toEnd. Positions before the change stay; positions after it move with its end; positions
	/// inside it go to its start or its new end.
	/// </summary>
	static SourceCoordinates Map(SourceCoordinates position, SourceCoordinates start, SourceCoordinates fromEnd, SourceCoordinates toEnd, PositionBias bias)
	{
		if (position < start)
			return position;
		if (position < fromEnd)
			return bias == PositionBias.LineBegin ? start : toEnd;
		if (position.Line == fromEnd.Line)
			return new SourceCoordinates(toEnd.Line, toEnd.CharOffset + position.CharOffset - fromEnd.CharOffset);
		return new SourceCoordinates(position.Line + toEnd.Line - fromEnd.Line, position.CharOffset);
	}
}

using System;
using ZalmeZa.Editor.Coordinates;

/// <summary>
/// The editor whose caret an outline follows and moves.
/// </summary>
public interface ICaretHost
{
	event Action<SourceCoordinates> CaretMoved;

	SourceCoordinates CaretPosition { get; set; }
}

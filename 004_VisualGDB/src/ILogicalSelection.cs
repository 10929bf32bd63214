using System;
using ZalmeZa.Editor.Coordinates;

/// <summary>
/// The caret of an editor document in text coordinates.
/// </summary>
public interface ILogicalSelection
{
	SourceCoordinates CaretPosition { get; }

	event EventHandler<SelectionEventArgs> CaretMoved;
}

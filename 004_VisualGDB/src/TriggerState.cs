using ZalmeZa.Editor.Coordinates;

/// <summary>
/// The member access a completion list was opened after and the one it needs: a list of pointer
/// members opened after "." has CaretChar "." and BufferChar "->", and the "." before the caret is
/// replaced before the list is shown.
/// </summary>
public struct TriggerState
{
	public string CaretChar;
	public string BufferChar;

	public bool IsBracketMismatch()
	{
		return CaretChar != null && BufferChar != null && CaretChar != BufferChar;
	}

	/// <summary>
	/// Moves a position on the line after the replaced text by the change in length.
	/// </summary>
	public void AdjustCaret(ref SourceCoordinates position)
	{
		position = position.WithCharOffset(position.CharOffset + BufferChar.Length - CaretChar.Length);
	}
}

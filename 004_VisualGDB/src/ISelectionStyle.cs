/// <summary>
/// How a view shows a selection when its lines are split into two panes: the part highlighted in
/// the main pane and the part highlighted in the left pane (TextEditorBase.Style).
/// </summary>
public interface ISelectionStyle
{
	/// <summary>
	/// False leaves both panes with the whole range.
	/// </summary>
	bool TryAdjustSelectionRange(CopyRange range, out CopyRange mainRange, out CopyRange auxiliaryRange);
}

/// <summary>
/// The line-structure edits of an editable document (TextEditor) that its editors call through
/// this interface.
/// </summary>
public interface ILineRefresher
{
	/// <summary>
	/// Joins the line with the one after it, which gives the joined line its ending; the last step
	/// of deleting text across lines, once the ends are trimmed and the lines between removed.
	/// </summary>
	void RefreshLine(int line);

	/// <summary>
	/// Removes every line.
	/// </summary>
	void Clear();
}

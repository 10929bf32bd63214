/// <summary>
/// One edit of an editor document that added or removed lines: the line where it happened (zero-based),
/// the number of lines it added (negative when it removed lines), and whether it began at the very start
/// of that line (then the line itself moves with the lines below it).
/// </summary>
public struct EditorDocument
{
    public int Line;
    public int LineDelta;
    public bool AtLineStart;

    /// <summary>
    /// Moves a zero-based line number over this edit: lines above the edit stay, lines below it move by
    /// the delta, and a line that the edit removed becomes -1.
    /// </summary>
    public void Updater(ref int line)
    {
        int firstMoved = AtLineStart ? Line : Line + 1;
        if (line < firstMoved)
            return;
        if (LineDelta < 0 && line < firstMoved - LineDelta)
            line = -1;
        else
            line += LineDelta;
    }
}

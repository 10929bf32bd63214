using System.Collections.Generic;
using System.Text;

/// <summary>
/// Holds a list of text lines plus a source kind and a completion flag.
/// </summary>
public struct LineBuffer
{
    public CommentLineKind Source;
    public List<string> Lines;
    public bool IsComplete;

    /// <summary>
    /// Joins the lines into one string, one per line.
    /// </summary>
    public override string ToString()
    {
        StringBuilder sb = new StringBuilder();
        // A null list gives an empty string.
        if (Lines != null)
        {
            foreach (var warning in Lines)
            {
                sb.AppendLine(warning);
            }
        }
        return sb.ToString();
    }
}

using System.Collections.Generic;

/// <summary>
/// What one GDB command produced: the result record line ("^done,...", "^error,msg=...") and the
/// console and target output lines seen before it.
/// </summary>
public class CommandResult
{
    public string ResultLine;
    public List<string> ConsoleOutput = new List<string>();
    public List<string> TargetLines = new List<string>();

    public bool Succeeded
    {
        get { return ResultLine != null && (ResultLine.StartsWith("^done") || ResultLine.StartsWith("^running") || ResultLine.StartsWith("^connected")); }
    }

    /// <summary>
    /// The class of the result record ("^done", "^connected", "^error", ...), null when no record came.
    /// </summary>
    public string ResultClass
    {
        get
        {
            if (ResultLine == null)
                return null;
            int comma = ResultLine.IndexOf(',');
            return comma < 0 ? ResultLine : ResultLine.Substring(0, comma);
        }
    }

    /// <summary>
    /// The message of an "^error" record, null for any other record.
    /// </summary>
    public string ErrorMessage
    {
        get
        {
            if (ResultLine == null || !ResultLine.StartsWith("^error"))
                return null;
            return ResponseSession.ExtractQuotedText(ResultLine) ?? ResultLine;
        }
    }

    public override string ToString()
    {
        return ResultLine;
    }
}

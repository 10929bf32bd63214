/*
 * Mutable holder for one build message's type, text and location. AssignFrom copies those three
 * values from a parsed BuildMessage through Assign.
 */
using ZalmeZa.Parsing.BuildLog;
using ZalmeZa.Parsing.SemanticOutline;

public struct BuildMessageState
{
    public ParsedBuildMessageType MessageType;
    public string Text;
    public LogSource Context;

    public void Assign(ParsedBuildMessageType type, string msg, LogSource lowLevel)
    {
        MessageType = type;
        Text = msg;
        Context = lowLevel;
    }

    public void AssignFrom(BuildMessage entry)
    {
        this.Assign(entry.Type, entry.Message, entry.Location);
    }
}

/*
 * Pairs a build message with a log key; ToString shows only the message text.
 */
using VisualGDBExtensibility;
using ZalmeZa.Building;

public struct LogRecord
{
    public readonly BuildMessage Text;
    public readonly LogKey Tag;

    public LogRecord(BuildMessage text, LogKey tag)
    {
        this.Text = text; this.Tag = tag;
    }

    public override string ToString()
    {
        return Text.ToString();
    }
}

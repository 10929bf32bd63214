/*
 * Keeps log lines in memory and serves them as a log source. Each added line goes into one list
 * that is never trimmed, and a counter records how many have already been passed to AppendLines.
 * Each Flush therefore sends only the new tail, starting at that counter. Entries are built from
 * the stored lines when asked for, while spans, search and offsets are not supported.
 * SimpleLogSource fills in the line type with a text-and-kind value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Threading;
using MeldeTia.Tools;

/// <summary>
/// Value type pairing a line's text with its kind; equality and hashing compare both fields.
/// </summary>
public struct SimpleLogLine : IEquatable<SimpleLogLine>
{
    string text;
    BrushKind2 kind;

    public SimpleLogLine(string text, BrushKind2 kind)
    {
        this.text = text;
        this.kind = kind;
    }

    public string Text { get => text; set => text = value; }
    public BrushKind2 Kind { get => kind; set => kind = value; }

    public LogEntry ToEntry()
    {
        // Only text and kind are carried; the other entry fields are left empty and the line number is
        // -1.
        return new LogEntry(new LogLineData(Text, Kind, default(LogSource)), null, null, null, null, -1);
    }

    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append("SimpleLogLine");
        builder.Append(" { ");
        // PrintMembers always returns true, so the output is always like "SimpleLogLine { Text =
        // a, Kind = X }".
        if (PrintMembers(builder))
            builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }

    bool PrintMembers(StringBuilder builder)
    {
        builder.Append("Text = ");
        builder.Append((object)Text);
        builder.Append(", Kind = ");
        builder.Append(Kind.ToString());
        return true;
    }

    public static bool operator ==(SimpleLogLine left, SimpleLogLine right)
    {
        return left.Equals(right);
    }

    public static bool operator !=(SimpleLogLine left, SimpleLogLine right)
    {
        return !(left == right);
    }

    public override int GetHashCode()
    {
        // Combines the two hashes by multiplying the text hash by a fixed constant and adding the
        // kind hash.
        return EqualityComparer<string>.Default.GetHashCode(text) * -1521134295 + EqualityComparer<BrushKind2>.Default.GetHashCode(kind);
    }

    public override bool Equals(object obj)
    {
        return obj is SimpleLogLine && Equals((SimpleLogLine)obj);
    }

    public bool Equals(SimpleLogLine other)
    {
        return EqualityComparer<string>.Default.Equals(text, other.text) && EqualityComparer<BrushKind2>.Default.Equals(kind, other.kind);
    }

    public void Deconstruct(out string text, out BrushKind2 kind)
    {
        text = Text;
        kind = Kind;
    }
}

public abstract class LineSourceBase<TLine> : LogSourceBase
{
    protected abstract string GetText(TLine line);
    protected abstract LogEntry ToLogLine(TLine line);
    /// <summary>
    /// Despite the name, holds every line ever added, so list positions match the line numbers
    /// given to AppendLines.
    /// </summary>
    protected readonly List<TLine> pendingNewLines = new List<TLine>();
    /// <summary>
    /// Count of leading lines already passed to AppendLines; it only grows.
    /// </summary>
    int flushedCount;

    /// <summary>
    /// Every line added so far, shown or not (subclasses read their records here).
    /// </summary>
    protected List<TLine> Items => pendingNewLines;

    public LineSourceBase(DocumentHost parent, ISettingWriter<LogSettings> settingWriter) :
        base(parent, settingWriter)
    {
    }

    public override IEnumerable<EnumSpan<SpanKind>> GetSpans()
    {
        return new EnumSpan<SpanKind>[0];
    }

    public override LogEntry GetLogLine(int i)
    {
        // Index i reads straight from the list, so lines not yet flushed are reachable too.
        return ToLogLine(pendingNewLines.TryGet(i));
    }

    public override int GetLineIndex(SearchQuery query, int first)
    {
        return -1;
    }

    public override int GetOffset(LogReference r)
    {
        return -1;
    }

    public void AddLines(IEnumerable<TLine> lines)
    {
        pendingNewLines.AddRange(lines);
        // While TotalLines is null, lines are only stored, and a later Flush sends all of them at
        // once.
        if (TotalLines != null)
            Flush();
    }

    protected override void Flush()
    {
        if (flushedCount < pendingNewLines.Count)
        {
            // Example: with 5 lines flushed and 3 added, the delta is items 5 to 7 and AppendLines
            // starts at index 5.
            var delta = pendingNewLines.Slice(flushedCount, pendingNewLines.Count - flushedCount);
            AppendLines(flushedCount, delta.Select(x => GetText(x)));
            // Marks everything as sent, so a repeated Flush with nothing new does nothing.
            flushedCount = pendingNewLines.Count;
        }
    }
}

public class SimpleLogSource : LineSourceBase<SimpleLogLine>
{
    public SimpleLogSource(DocumentHost parent, ISettingWriter<LogSettings> settingWriter) : base(parent, settingWriter)
    {
    }

    protected override LogEntry ToLogLine(SimpleLogLine line)
    {
        return line.ToEntry();
    }

    protected override string GetText(SimpleLogLine line)
    {
        return line.Text;
    }
}

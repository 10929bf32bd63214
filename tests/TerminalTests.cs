using System;
using System.Collections.Generic;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Terminal;
using Xunit;

public class TerminalTests
{
    [Fact]
    public void EscapeSequencesPositionEraseAndTitleTheScreen()
    {
        var host = new ScreenHost(80, 5);
        var terminal = new TerminalEmulator2(host);

        // The text after the title sequence (OSC ... BEL) is written too.
        terminal.Write("line1\r\nline2\r\nab\x1b[1;3HXY\x1b[3;1H\x1b[Kcd\x1b]0;user@box: ~/src\a!");

        Assert.Equal(new[] { "liXY1", "line2", "cd!" }, host.Lines());
        Assert.Equal(new LineCursor(3, 2), terminal.Cursor);
        Assert.Equal("user@box: ~/src", terminal.StatusText);
        Assert.Equal(new SourceCoordinates(2, 3), host.Caret);
        // An escape sequence split between two writes is kept until its end arrives.
        terminal.Write("\x1b[1");
        terminal.Write(";1Hz");
        Assert.Equal("ziXY1", terminal.ReadLineAlreadyInBuffer(0));
    }

    [Fact]
    public void LinesWrapScrollAndMoveWithinTheScrollRegion()
    {
        var host = new ScreenHost(10, 3);
        var terminal = new TerminalEmulator2(host);

        // Text past the right edge goes on in the next line, which copying joins without a break.
        terminal.Write("0123456789AB");
        Assert.Equal(new[] { "0123456789", "AB" }, host.Lines());
        Assert.Equal("", terminal.FileNameMapping(0));
        Assert.Null(terminal.FileNameMapping(1));

        // A line feed on the last line moves the top line into the scrollback.
        terminal.Write("\r\nc\r\nd");
        Assert.Equal(1, terminal.Buffer.WindowStart);
        Assert.Equal("AB", terminal.ReadLineAlreadyInBuffer(0));
        Assert.Equal(new LineCursor(1, 2), terminal.Cursor);

        // Within a scroll region (lines 2..3) a line feed at its bottom scrolls only the region.
        terminal.Write("\x1b[2;3r\x1b[3;1H\nx");
        Assert.Equal(new[] { "0123456789", "AB", "d", "x" }, host.Lines());

        // Deleting and inserting characters moves the rest of the line.
        terminal.Write("\x1b[r\x1b[1;1Habcdef\x1b[1;2H\x1b[2P");
        Assert.Equal("adef", terminal.ReadLineAlreadyInBuffer(0));
        terminal.Write("\x1b[@");
        Assert.Equal("a def", terminal.ReadLineAlreadyInBuffer(0));

        // The alternate screen leaves the main one as it was, cursor included.
        var before = terminal.Cursor;
        terminal.Write("\x1b[?1049h\x1b[2J\x1b[1;1Hfull");
        Assert.Equal("full", terminal.ReadLineAlreadyInBuffer(0));
        terminal.Write("\x1b[?1049l");
        Assert.Equal("a def", terminal.ReadLineAlreadyInBuffer(0));
        Assert.Equal(before, terminal.Cursor);
    }

    /// <summary>
    /// A control of the given size whose documents are lists of lines.
    /// </summary>
    class ScreenHost : ITerminalHost
    {
        public ScreenHost(int columns, int lines)
        {
            VisibleColumns = columns;
            VisibleLines = lines;
        }

        public int VisibleLines { get; }
        public int VisibleColumns { get; }
        public int LineOffset { get; set; }
        public bool HideCursor { set { } }
        public bool NeedsLineAttributes => true;
        public SourceCoordinates Caret;
        ListDocument active;

        public string[] Lines() => active.Lines.ToArray();

        public IEditableDocument2 CreateEmptyDocument(TerminalDocument lineAttributes) => new ListDocument(this);
        public void Update(ITerminalHost.UpdateFlags flags) { }
        public void RequestForcibleCursorUpdating() { }
        public void ClearSelection(bool wholeInput) { }
        public void OnLineLengthIncreased(int line) { }
        public void MoveCaret(SourceCoordinates position) => Caret = position;
        public void Beep() { }
        public IDisposable BeginTrackingMouse() => null;

        class ListDocument : IEditableDocument2
        {
            readonly ScreenHost host;
            public readonly List<string> Lines = new List<string>();

            public ListDocument(ScreenHost host) { this.host = host; }
            public int LineCount => Lines.Count;
            public string GetLine(int line) => Lines[line];
            public void ReplaceLineSubstring(SourceCoordinates start, int rangeLength, string newText)
                => Lines[start.Line] = Lines[start.Line].Remove(start.CharOffset, rangeLength).Insert(start.CharOffset, newText);
            public void InsertText(SourceCoordinates position, string newText)
            {
                string[] pieces = newText.Split('\n');
                string line = Lines[position.Line];
                Lines[position.Line] = line.Substring(0, position.CharOffset) + pieces[0];
                for (int i = 1; i < pieces.Length; i++)
                    Lines.Insert(position.Line + i, pieces[i] + (i == pieces.Length - 1 ? line.Substring(position.CharOffset) : ""));
            }
            public void RemoveLines(int line, int lineCount) => Lines.RemoveRange(line, lineCount);
            public void AppendLine(string line) => Lines.Add(line);
            public void ResetContent() => Lines.Clear();
            public void Activate() => host.active = this;
        }
    }
}

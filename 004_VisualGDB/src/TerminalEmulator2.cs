/*
 * Interprets text output from a terminal program: runs of printable characters go to the screen,
 * while control characters and escape sequences move the cursor, edit lines, set colors and switch
 * modes on the inherited TerminalView. Write scans the text and hands each ESC to ParseEscape.
 * ParseEscape sends OSC strings to HandleOsc and CSI sequences to ExecuteCsi, which calls SetMode
 * for mode changes. A sequence cut off at the end of one chunk is kept in pendingText and prefixed
 * to the next Write, so output must be written in arrival order. In the other direction, mouse
 * events and keys are encoded as escape sequences and sent through TerminalInput, and helper
 * methods append, replace and group buffer lines.
 */
using System;
using ZalmeZa.Terminal;
using System.Collections.Generic;
using System.Linq;
using Dravidor.ObjectSystem.Keyboard;
using ZalmeZa.Editor;
using ZalmeZa.Editor.Coordinates;

public class TerminalEmulator2 : TerminalView
{
    /// <summary>
    /// Gathers what is known about one escape sequence and emits one log line when disposed.
    /// </summary>
    internal class EscapeSequenceLog : IDisposable
    {
        string warning, description, note, sequence;
        int position;
        TerminalEmulator2 owner;
        public EscapeSequenceLog(TerminalEmulator2 owner)
        {
            this.owner = owner;
        }

        public void Dispose()
        {
            // A description takes priority over a warning, and a warning over a note. When none
            // was set, "???" is logged.
            if (description != null)
                owner.LogSequence("[ESC] " + description);
            else if (warning != null)
                owner.LogSequence("[ESC] WARNING: " + warning + " (" + note + " )");
            else if (note != null)
                owner.LogSequence(note);
            else
                owner.LogSequence("???");
        }

        internal void SetSequence(string sequence, int position)
        {
            this.sequence = sequence;
            this.position = position;
        }

        internal void SetDescription(string description)
        {
            this.description = description;
        }

        internal void SetWarning(string warning)
        {
            this.warning = warning;
        }

        internal void SetNote(string note)
        {
            this.note = note;
        }
    }

    /// <summary>
    /// Apart from Off, each value equals the DEC private mode number that enables it, so SetMode
    /// can cast the mode number straight to this enum.
    /// </summary>
    public enum MouseTrackingMode
    {
        Off = 0, //No mouse tracking

        X10 = 9, //X10 mouse reporting protocol
        Normal = 1000, //Send only press / release events
        Highlight = 1001, //Highlight press and release events
        ButtonEvent = 1002, //Report buttons on motion events with button pressed
        AnyEvent = 1003, //Report on any event
    }

    public const string DefaultTermName = "xterm";
    /// <summary>
    /// Button code used in release reports; as lastButton it means no button is held, which
    /// HandleMouseMove checks in ButtonEvent mode.
    /// </summary>
    const int NoButton = 3;

    bool showControlCodes;
    int maxTailLength;
    ITerminalChannel terminalInput;
    /// <summary>
    /// Tail of the previous Write that began an escape sequence too short to parse; the next Write
    /// puts it in front of its text.
    /// </summary>
    string pendingText;
    LineCursor savedCursor;
    Stack<string> titleStack;
    string currentDirectory;
    bool keypadApplicationMode, cursorKeysApplicationMode;
    bool bracketedPaste;
    MouseTrackingMode mouseMode;
    IDisposable mouseTrackingScope;
    ScrollRegion clipRegion;
    int tabStopWidth = 8;
    readonly IKeyEncoder keyEncoder = new KeyEncoder();
    /// <summary>
    /// Current on/off state of DEC private modes, indexed by mode number; numbers of 1100 and above
    /// are not tracked here or in savedModes.
    /// </summary>
    bool[] modes = new bool[1100];
    /// <summary>
    /// Filled by CSI ? s and read back by CSI ? r.
    /// </summary>
    bool[] savedModes = new bool[1100];
    /// <summary>
    /// Starts at (-1, -1) so the first motion event after a mode change never matches it and is
    /// always reported.
    /// </summary>
    LineCursor lastMousePosition = new LineCursor(-1, -1);
    int lastButton = NoButton;

    public TerminalEmulator2(ITerminalHost host)
        : base(host)
    {
    }

    public bool ShowControlCodes
    {
        get { return showControlCodes; }
        set { showControlCodes = value; }
    }

    public int MaxTailLength
    {
        get { return maxTailLength; }
        set { maxTailLength = value; }
    }

    public ITerminalChannel TerminalInput
    {
        private get { return terminalInput; }
        set { terminalInput = value; }
    }

    /// <summary>
    /// A null text with no pending tail does nothing. A null text with a pending tail reprocesses
    /// just that tail.
    /// </summary>
    public void Write(string text)
    {
        // Joins a sequence cut off in the previous call, for example an ESC ending one chunk and
        // "[2J" starting the next.
        if (pendingText != null)
        {
            text = pendingText + text;
            pendingText = null;
        }
        if (text == null)
            return;
        // Zero means no limit. With a limit of 4000 and 10000 characters, only the last 4000 are
        // kept, after a marker reporting 6000 skipped.
        if (MaxTailLength != 0 && text.Length > MaxTailLength)
        {
            text = string.Format("\r\n--- skipped {0} bytes ---\r\n", text.Length - MaxTailLength) + text.Substring(text.Length - MaxTailLength);
            GC.Collect();
        }
        int start = 0;
        try
        {
            // EndUpdate runs in finally, so the update bracket is closed even if parsing throws.
            BeginUpdate();
            for (int i = 0; i < text.Length; i++)
            {
                // Only characters below a space are special. Printable characters pile up from
                // start to i and are flushed just before the next control character or at the end.
                if (text[i] < ' ')
                {
                    WriteText(text.Substring(start, i - start), true);
                    // ESC leaves any pending line wrap for the following sequence to deal with;
                    // every other control character clears it.
                    if (text[i] != 27)
                        ClearPendingWrap();
                    start = i + 1;
                    // The ESC branch passes this null log on, so ParseEscape and ExecuteCsi skip
                    // their descriptions when called from here.
                    EscapeSequenceLog log = null;
                    switch (text[i])
                    {
                        case '\r':
                            LogSequence("<CR>");
                            MoveCursor(-Cursor.Column, 0, false);
                            continue;

                        case '\n':
                            LogSequence("<LF>");
                            MoveCursor(0, 1, true);
                            continue;

                        case '\t':
                            LogSequence("<TAB>");
                            MoveCursor(TabStops.GetDistanceToNext(Cursor.Column, TabStopWidth), 0, false);
                            continue;

                        case '\a':
                            LogSequence("<BEL>");
                            Host.Beep();
                            continue;

                        case '\b':
                            LogSequence("<BACK>");
                            // Backspace at column 0 goes to the last visible column of the
                            // previous line instead of stopping.
                            if (Cursor.Column == 0)
                                MoveCursor(Host.VisibleColumns - 1, -1, false);
                            else
                                MoveCursor(-1, 0, false);
                            continue;

                        case '\x1B':
                            string output;
                            // ParseEscape returns how many characters it used, counting the ESC
                            // itself.
                            int consumed = ParseEscape(text, i, out output, log);
                            // Puts i on the last consumed character so the loop's i++ lands after
                            // the sequence. start, already i + 1, gets the same shift. For ESC[2J
                            // at i = 5, consumed is 4, so i becomes 8 and start becomes 9.
                            i += consumed - 1;
                            start += consumed - 1;
                            if (output != null)
                                WriteText(output, true);
                            continue;
                    }
                    // Control characters not handled above are dropped unless ShowControlCodes is
                    // on; then they appear as a backslash and the decimal code, so 0x01 shows as
                    // "\1".
                    if (ShowControlCodes)
                        WriteText(string.Format("\\{0}", (int)text[i]), true);
                }
            }
            // Flushes the printable run after the last control character or sequence.
            if (start < text.Length)
                WriteText(text.Substring(start, text.Length - start), true);
        }
        finally
        {
            EndUpdate();
        }
    }

    public static readonly string ResetSequence = "\x1B[0m";
    /// <summary>
    /// Builds an SGR foreground code 30 + color, so color 1 gives ESC[31m.
    /// </summary>
    public static string ForegroundSequence(int color)
    {
        return string.Format("{0}[{1}m", (char)0x1B, 30 + color);
    }
    /// <summary>
    /// The closing reset clears every attribute, not only the foreground color.
    /// </summary>
    public static string Colorize(string text, int color)
    {
        return ForegroundSequence(color) + text + ResetSequence;
    }

    /// <summary>
    /// Returns the number of characters consumed, starting at the ESC; this is always at least 1,
    /// so Write always makes progress.
    /// </summary>
    int ParseEscape(string text, int start, out string output, EscapeSequenceLog log = null)
    {
        output = null;
        if (log != null)
            log.SetSequence(text, start);
        // A lone ESC at the very end is saved for the next Write. Returning 1 steps Write over it.
        if (start + 1 >= text.Length)
        {
            pendingText = text.Substring(start);
            return 1;
        }
        switch (text[start + 1])
        {
            // Example: ESC]0;title followed by BEL passes ["0", "title"] to HandleOsc. Text from
            // start + 2 up to end is the payload, and terminatorEnd is treated as the last
            // character of the terminator.
            case ']': //OSC - ends with string terminator ST ('\\')
                int end = SequenceScanner.FindStringTerminator(text, start + 1, out int terminatorEnd);
                // With no terminator yet, the whole rest is kept in pendingText and reported as
                // consumed, so Write prints none of it now.
                if (end == -1)
                {
                    if (log != null)
                        log.SetWarning("Invalid ST/BEL");
                    pendingText = text.Substring(start);
                    return pendingText.Length;
                }
                HandleOsc(text.Substring(start + 2, end - start - 2).Split(';'), log);
                return terminatorEnd - start + 1;

            case '[':
                // end is the index of the final character, which becomes the command.
                end = SequenceScanner.FindControlSequenceEnd(text, start + 2);
                if (end == -1)
                {
                    if (log != null)
                        log.SetWarning("Invalid CSI");
                    pendingText = text.Substring(start);
                    return pendingText.Length;
                }
                // A leading '?' marks a DEC private sequence and is stripped from the parameters.
                // ESC[?25l gives command 'l', args ["25"] and isPrivate true.
                int prefixLength = 0;
                if (text[start + 2] == '?')
                    prefixLength = 1;
                ExecuteCsi(text[end], text.Substring(start + 2 + prefixLength, end - start - 2 - prefixLength).Split(';'), prefixLength != 0, log);
                return end - start + 1;

            // These introducers take one more character, so each sequence is three characters
            // long; it is consumed with no effect beyond the log note.
            case ' ':
            case '#':
            case '%':
            case '(':
            case ')':
            case '*':
            case '+':
                // Fewer than three characters available: wait for the rest in the next Write.
                if (text.Length - start < 3)
                {
                    pendingText = text.Substring(start);
                    return pendingText.Length;
                }
                if (log != null)
                    log.SetNote("[ESC]" + text.Substring(start, 2));
                return 3;

            case '>':
                keypadApplicationMode = false;
                if (log != null)
                    log.SetDescription("");
                return 2;

            case '=':
                keypadApplicationMode = true;
                if (log != null)
                    log.SetDescription("DECKPAM");
                return 2;

            case '7':
                if (log != null)
                    log.SetDescription("Save cursor");
                // A single save slot: a second save overwrites the first. A restore with no
                // earlier save sets the default LineCursor.
                savedCursor = Cursor;
                return 2;

            case '8':
                if (log != null)
                    log.SetDescription("Restore cursor");
                Cursor = savedCursor;
                return 2;

            case 'H':
                if (log != null)
                    log.SetDescription("Set tab");
                // Adds a tab stop at the cursor column; 'g' in ExecuteCsi removes stops.
                TabStops.Set(Cursor.Column);
                return 2;

            case 'c':
                if (log != null)
                    log.SetDescription("Reset");
                Reset();
                return 2;

            case 'D':
                if (log != null)
                    log.SetDescription("Remove lines");
                // At the bottom of a set scroll region, removing the region's top line scrolls
                // only the region up. Elsewhere the cursor moves down, scrolling if needed.
                if (ScrollRegionSet && Cursor.Line == ScrollBottom)
                    DeleteLines(ScrollTop, 1);
                else
                    MoveCursor(0, 1, true);
                return 2;

            case 'M':
                if (log != null)
                    log.SetDescription("Add lines");
                // Mirror of 'D': at the scroll top a blank line is inserted there, otherwise the
                // cursor moves up.
                if (Cursor.Line == ScrollTop)
                    InsertLines(ScrollTop, 1, true);
                else
                    MoveCursor(0, -1, true);
                return 2;

            case 'E':
                if (log != null)
                    log.SetDescription("Got to next line");
                MoveCursor(-Cursor.Column, 1, true);
                return 2;

            // Any other ESC pair is consumed as two characters and ignored.
            default:
                return 2;
        }
    }

    public string CurrentDirectory
    {
        get { return currentDirectory; }
        private set { currentDirectory = value; }
    }

    /// <summary>
    /// Returns true when the command letter is recognized. The note is set first and survives only
    /// when no description replaces it, that is for unknown commands.
    /// </summary>
    internal bool ExecuteCsi(char command, string[] args, bool isPrivate, EscapeSequenceLog log = null)
    {
        if (log != null)
            log.SetNote(string.Format("Unknown CSI command: {2}{0}, DEC={1}", command, isPrivate, string.Join(";", args)));
        // value is the first parameter, or 0 when it is missing or not a number. count defaults to
        // 1, but an explicit 0 gives 0. ESC[A moves one line, because an empty parameter string
        // splits into [""], and ESC[5A moves five.
        int value = 0;
        int count = 1;
        if (args.Length > 0 && int.TryParse(args[0], out value))
            count = value; //Count
        switch (command)
        {
            case '@':
                InsertCharacters(count, ' ');
                if (log != null)
                    log.SetDescription(string.Format("Insert char at {0}", count));
                return true;

            case 'A':
                if (log != null)
                    log.SetDescription(string.Format("Go up {0}", count));
                MoveCursor(0, -count, false);
                return true;

            case 'B':
                if (log != null)
                    log.SetDescription(string.Format("Go down {0}", count));
                MoveCursor(0, count, false);
                return true;

            case 'C':
                if (log != null)
                    log.SetDescription(string.Format("Go left {0}", count));
                MoveCursor(count, 0, false);
                return true;

            case 'D':
                if (log != null)
                    log.SetDescription(string.Format("Go right {0}", count));
                MoveCursor(-count, 0, false);
                return true;

            case 'E': //Go to start of next line
                if (log != null)
                    log.SetDescription(string.Format("Go to start of relative line {0}", count));
                MoveCursor(-Cursor.Column, count, false);
                return true;

            case 'F':
                if (log != null)
                    log.SetDescription(string.Format("Go to start of relative line -{0}", count));
                MoveCursor(-Cursor.Column, -count, false);
                return true;

            case 'G':
            case '`':
                if (log != null)
                    log.SetDescription(string.Format("Set X= {0}", count));
                // CSI columns are 1-based and cursor columns 0-based, so ESC[1G goes to column 0.
                Cursor = new LineCursor(count - 1, Cursor.Line);
                return true;

            case 'H': //GOTOXY
            case 'f': //GOTOXY
                var position = ParseArgs(args, 1, 1);
                if (log != null)
                    log.SetDescription(string.Format("GOTOXY {0}, {1}", position[1], position[0]));
                var clip = ClipRegion;
                // If the clip region is set, the cursor sits at clip.Right on line clip.Bottom -
                // 1, and the jump targets row clip.Bottom, column 1, then the buffer line under
                // the cursor is flagged as wrapped. GetBlocks will then join it with the next
                // line.
                if (clip.IsSet && Cursor.Line == clip.Bottom - 1 && Cursor.Column == clip.Right && position[0] == clip.Bottom && position[1] == 1)
                    Buffer.Attributes.MarkWrapped(Buffer.WindowStart + Cursor.Line);
                Cursor = new LineCursor(position[1] - 1, position[0] - 1);
                return true;
            
            case 'd': //Set Y
                if (log != null)
                    log.SetDescription(string.Format("Set Y= {0}", count));
                Cursor = new LineCursor(Cursor.Column, count - 1);
                return true;

            case 'I':
                if (log != null)
                    log.SetDescription(string.Format("Go {0} tabs", count));
                // Caps the repeat at the visible width, so a huge count cannot loop for long.
                for (int i = 0, tabCount = Math.Min(count, Host.VisibleColumns); i < tabCount; i++) //Move tabs
                    MoveCursor(TabStops.GetDistanceToNext(Cursor.Column, TabStopWidth), 0, false);
                return true;

            case 'J':
                if (log != null)
                    log.SetDescription(string.Format("Erase terminal {0} @{1}", (EraseDisplayMode)value, Cursor));
                // Only modes 0 to 2 erase anything; other values are ignored, but the screen is
                // repainted either way.
                if (value >= 0 && value <= 2)
                    EraseDisplay((EraseDisplayMode)value);
                InvalidateScreen();
                return true;

            case 'K':
                if (log != null)
                    log.SetDescription(string.Format("Erase line {0} @{1} (WindowStart={2})", (EraseLineMode)value, Cursor, Buffer.WindowStart));
                if (value >= 0 && value <= 2)
                    EraseLine((EraseLineMode)value);
                InvalidateScreen();
                return true;

            case 'L':
                if (log != null)
                    log.SetDescription(string.Format("Insert {0} lines", count));
                InsertLines(Cursor.Line, count, true);
                return true;

            case 'M':
                if (log != null)
                    log.SetDescription(string.Format("Remove {0} lines", count));
                DeleteLines(Cursor.Line, count);
                return true;

            case 'P': //vim (^O D in insert mode backspace)
                if (log != null)
                    log.SetDescription(string.Format("Erase {0} chars", count));
                DeleteCharacters(count);
                return true;

            case 'S': //When scrolling terminal region
                if (log != null)
                    log.SetDescription(string.Format("Remove {0} lines from clip region top", count));
                DeleteLines(ScrollTop, count);
                return true;

            case 'T': //When scrolling terminal region
                if (log != null)
                    log.SetDescription(string.Format("Insert {0} lines to clip region top", count));
                InsertLines(ScrollTop, count, true);
                return true;

            case 'X':
                if (log != null)
                    log.SetDescription(string.Format("Pad {0} chars", count));
                // The count is clamped to between 0 and the visible width.
                WriteText(new string(' ', Math.Max(0, Math.Min(count, Host.VisibleColumns))), false);
                return true;

            case 'Z':
                if (log != null)
                    log.SetDescription(string.Format("Go {0} tabs back", count));
                for (int i = 0, tabCount = Math.Min(count, Host.VisibleColumns); i < tabCount; i++) //Move tabs
                    MoveCursor(-TabStops.GetDistanceToPrevious(Cursor.Column, TabStopWidth), 0, false);
                return true;

            case 'b':
                if (log != null)
                    log.SetDescription("Clone char");
                RepeatLastCharacter(count);
                return true;

            case 'g':
                if (log != null)
                    log.SetDescription("Clear/reset tab");
                // 0 clears the stop at the cursor column and 3 clears all stops; other values do
                // nothing.
                switch (value)
                {
                    case 0:
                        TabStops.Clear(Cursor.Column);
                        break;
                    case 3:
                        TabStops.ClearAll();
                        break;
                }
                return true;

            case 'm':
                // Parameters are applied left to right. One that is not a number counts as 0, a
                // full reset, so ESC[m resets. Colors are stored one higher than the code's index,
                // leaving 0 as the default: 31 stores ForeColor 2.
                for (int i = 0; i < args.Length; i++)
                {
                    int code = 0;
                    int.TryParse(args[i], out code);

                    if (code >= 30 && code <= 37)
                        CurrentAttributes.ForeColor = (byte)(1 + (code - 30));
                    else if (code >= 40 && code <= 47)
                        CurrentAttributes.BackColor = (byte)(1 + (code - 40));
                    else if (code == 0)//Reset
                        CurrentAttributes = default(CellAttributes);
                    else if (code == 1)//Bold
                        CurrentAttributes.AllowBrightColors = true;
                    else if (code == 21)//Turn off Bold
                        CurrentAttributes.AllowBrightColors = false;
                    else if (code == 7) //Inverse
                        CurrentAttributes.XORColors = true;
                    else if (code == 27) //Turn off inverse
                        CurrentAttributes.XORColors = false;
                    else if (code == 38 && i == 0 && args.Length == 3 && args[1] == "5") //Select fg color from xterm extended set
                    {
                        if (int.TryParse(args[2], out code))
                            CurrentAttributes.ForeColor = (byte)(code + 1);
                        i = args.Length - 1;
                    }
                    else if (code == 39) //Default forground
                        CurrentAttributes.ForeColor = 0;
                    else if (code == 48 && i == 0 && args.Length == 3 && args[1] == "5") //Select bg color from xterm extended set
                    {
                        if (int.TryParse(args[2], out code))
                            CurrentAttributes.BackColor = (byte)(code + 1);
                        i = args.Length - 1;
                    }
                    else if (code == 49) //Default bg
                        CurrentAttributes.BackColor = 0;
                    else if (code >= 90 && code <= 97)
                    {
                        CurrentAttributes.ForeColor = (byte)(1 + (code - 90));
                        CurrentAttributes.AllowBrightColors = true;
                    }
                    else if (code >= 100 && code <= 107)
                    {
                        CurrentAttributes.BackColor = (byte)(1 + (code - 100));
                        CurrentAttributes.AllowBrightColors = true;
                    }
                }
                if (log != null)
                    log.SetDescription(string.Format("SGR: {0}", CurrentAttributes));
                return true;


            case 'h':
            case 'l':
                // 'h' turns each numeric mode on and 'l' turns it off. Private modes below 1100
                // are also recorded so CSI ? s can save them.
                foreach (var arg in args)
                {
                    int mode = 0;
                    if (int.TryParse(arg, out mode))
                    {
                        SetMode(mode, isPrivate, command == 'h', log);
                        if (isPrivate && mode < modes.Length)
                            modes[mode] = command == 'h';
                    }
                }
                return true;

            case 'p':
                // Acts only when the single parameter is exactly "!".
                if (args.Length == 1 && args[0] == "!")
                {
                    if (log != null)
                        log.SetDescription("Reset");
                    Reset();
                }
                else if (log != null)
                    log.SetDescription("Unknown 'p' cmd");
                return true;

            case 's':
                if (log != null)
                    log.SetDescription("Save features: " + string.Join(";", args));
                // Only private modes are saved. Values are copied from modes, so a mode never set
                // through 'h' or 'l' is saved as off.
                if (isPrivate)
                {
                    foreach (var arg in args)
                    {
                        int mode = 0;
                        if (int.TryParse(arg, out mode) && mode < modes.Length)
                            savedModes[mode] = modes[mode];
                    }
                }
                return true;

            case 't':
                if (log != null)
                    log.SetDescription("Terminal command: " + string.Join(";", args));
                // Window operations: 22 pushes the status text, 23 pops it, and 8 requests a
                // resize. Any other operation, or no numeric parameter, returns false.
                if (args.Length > 0 && int.TryParse(args[0], out int operation))
                    switch (operation)
                    {
                        case 22:
                            // The title stack is created on first push.
                            if (titleStack == null)
                                titleStack = new Stack<string>();
                            titleStack.Push(StatusText);
                            return true;
                        case 23:
                            // A pop with nothing pushed is ignored.
                            if (titleStack?.Count > 0)
                                StatusText = titleStack.Pop();
                            return true;
                        case 8:
                            int lines, columns;
                            // Operation 8 takes lines before columns, for example 8;40;120. A
                            // resize is requested only when either size differs from the host.
                            if (args.Length >= 3 && int.TryParse(args[1], out lines) && int.TryParse(args[2], out columns))
                                if (columns != Host.VisibleColumns || lines != Host.VisibleLines)
                                    ResizeTerminal(columns, lines);
                            return true;
                        default:
                            return false;
                    }
                return false;

            case 'r':
                // Restoring goes through SetMode, so the side effects run again, such as switching
                // buffers or mouse capture. Modes never saved restore as off.
                if (isPrivate)
                {
                    if (log != null)
                        log.SetDescription("Restore features: " + string.Join(";", args));
                    foreach (var arg in args)
                    {
                        int mode = 0;
                        if (int.TryParse(arg, out mode) && mode < modes.Length)
                        {
                            SetMode(mode, true, savedModes[mode], log);
                            modes[mode] = savedModes[mode];
                        }
                    }
                }
                else
                {
                    // Scroll region parameters are 1-based top and bottom rows; a missing or
                    // non-numeric one counts as 0.
                    if (args.Length < 1 || !int.TryParse(args[0], out int top))
                        top = 0;
                    if (args.Length < 2 || !int.TryParse(args[1], out int bottom))
                        bottom = 0;
                    // On a 24-line host, ESC[0;24r and ESC[r both reset the region. ESC[5;20r
                    // calls SetScrollRegion(4, 19).
                    if (top == 0 && bottom == Host.VisibleLines) //we get this at shell start
                        top = bottom = 0;
                    if (bottom == 0 || bottom <= top) //For Bash
                    {
                        if (log != null)
                            log.SetDescription("Reset clip region");
                        ResetScrollRegion();
                    }
                    else
                    {
                        if (log != null)
                            log.SetDescription(string.Format("Set clip region to {0}..{1}", top, bottom));
                        SetScrollRegion(top - 1, bottom - 1);
                    }
                }
                return true;
        }
        return false;
    }

    void ResizeTerminal(int columns, int lines)
    {
    }

    public bool BracketedPaste
    {
        get { return bracketedPaste; }
        set { bracketedPaste = value; }
    }

    /// <summary>
    /// This description replaces the one ExecuteCsi set. Mode numbers not listed in the switches
    /// are ignored.
    /// </summary>
    void SetMode(int mode, bool isPrivate, bool enable, EscapeSequenceLog log)
    {
        if (log != null)
            log.SetDescription(string.Format("Terminal feature: {0}", CurrentAttributes));
        if (isPrivate)
        {
            switch (mode)
            {
                case 1: //DECCKM
                    cursorKeysApplicationMode = enable;
                    return;

                case 25:
                    Host.HideCursor = !enable;
                    return;

                case 47:
                case 1049:
                    // Both 47 and 1049 select buffer 1 when enabled and buffer 0 when disabled.
                    ActiveBuffer = enable ? 1 : 0;
                    return;

                case 2004:
                    BracketedPaste = enable;
                    return;

                case 9:
                case 1000:
                case 1001:
                case 1002:
                case 1003:
                    // Disabling any of the five mouse modes turns tracking off, even if a
                    // different mode is active.
                    if (enable)
                        MouseMode = (MouseTrackingMode)mode;
                    else
                        MouseMode = MouseTrackingMode.Off;
                    return;
            }
        }
        else
        {
            switch (mode)
            {
                case 4:
                    InsertMode = enable;
                    return;
            }
        }
    }

    /// <summary>
    /// Only args[1] is used, so for "0;a;b" the title becomes "a". Code 9001 is accepted without
    /// effect, and any other code returns false.
    /// </summary>
    bool HandleOsc(string[] args, EscapeSequenceLog log)
    {
        if (log != null)
            log.SetDescription("OSC");
        if (args.Length < 2)
            return false;
        int code;
        if (!int.TryParse(args[0], out code) || args.Length < 2)
            return false;

        switch (code)
        {
            case 0:
            case 1:
            case 2:
                StatusText = args[1];
                return true;

            case 7: //cwd
                // The value is stored exactly as received, with no parsing.
                CurrentDirectory = args[1];
                return true;

            case 9001:
                return true;
        }
        return false;
    }

    /// <summary>
    /// The result has as many entries as the longer array. A position with no argument, or whose
    /// argument is not a number, takes its default, so ["", "7"] with defaults 1, 1 gives [1, 7].
    /// </summary>
    static int[] ParseArgs(string[] args, params int[] defaults)
    {
        int[] result = new int[Math.Max(args.Length, defaults.Length)];
        for (int i = 0; i < result.Length; i++)
        {
            if (i >= args.Length || !int.TryParse(args[i], out result[i]))
                result[i] = defaults[i];
        }
        return result;
    }

    public override void SoftReset()
    {
        base.SoftReset();
        // Setting MouseMode to Off also ends any mouse capture on the host.
        MouseMode = MouseTrackingMode.Off;
    }

    public event EventHandler ResetRequested;

    public override void Reset()
    {
        base.Reset();
        MouseMode = MouseTrackingMode.Off;
        // Subscribers are notified after the base reset and the mouse reset.
        ResetRequested?.Invoke(this, EventArgs.Empty);
        // Drops a half-received sequence so it cannot join output arriving after the reset.
        pendingText = null;
    }
    public MouseTrackingMode MouseMode
    {
        get { return mouseMode; }
        set
        {
            // Setting the current mode again is a no-op and keeps the existing capture.
            if (value == mouseMode)
                return;
            // The previous capture scope is released before any new one begins, so at most one is
            // held.
            ActionDisposable.DisposeAndClear(ref mouseTrackingScope);
            mouseMode = value;
            lastMousePosition = new LineCursor(-1, -1);
            if (value != MouseTrackingMode.Off)
                mouseTrackingScope = Host.BeginTrackingMouse();
        }
    }
    public ScrollRegion ClipRegion
    {
        get { return clipRegion; }
        set { clipRegion = value; }
    }

    public int TabStopWidth
    {
        get { return tabStopWidth; }
        set { tabStopWidth = value; }
    }

    void SendMouseReport(int button, int column, int line)
    {
        byte[] report = new byte[6];
        report[0] = 27; report[1] = (byte)'[';
        report[2] = (byte)'M';
        report[3] = EncodeCoordinate(button);
        report[4] = EncodeCoordinate(column + 1);
        report[5] = EncodeCoordinate(line + 1);

        SendBytes(report, ChannelDataArgs.Exclusive);
    }

    public override void HandleMouse(InputEvents inputEvent)
    {
        // The base handler always sees the event. With tracking on, the event is marked handled
        // and also reported.
        base.HandleMouse(inputEvent);
        if (mouseMode == MouseTrackingMode.Off)
            return;
        inputEvent.Handled = true;
        if (inputEvent is InputEvents.MouseButtonEvent)
            HandleMouseButton((InputEvents.MouseButtonEvent)inputEvent);
        else if (inputEvent is InputEvents.MouseMoveEvent)
            HandleMouseMove((InputEvents.MouseMoveEvent)inputEvent);
        else if (inputEvent is InputEvents.MouseWheelEvent)
            HandleMouseWheel((InputEvents.MouseWheelEvent)inputEvent);
    }

    void HandleMouseButton(InputEvents.MouseButtonEvent buttonEvent)
    {
        int button;
        // A release is reported with code 3 and carries no button number. Presses of buttons other
        // than left, middle and right are ignored entirely.
        if (buttonEvent.IsRelease)
            button = NoButton;
        else
        {
            switch (buttonEvent.Button)
            {
                case MouseButton2.Left2:
                    button = 0;
                    break;
                case MouseButton2.Middle2:
                    button = 1;
                    break;
                case MouseButton2.Right2:
                    button = 2;
                    break;
                default:
                    return;
            }
        }
        // Stored before the mode check, so HandleMouseMove knows whether a button is held even in
        // X10 mode.
        lastButton = button;
        switch (mouseMode)
        {
            case MouseTrackingMode.X10:
                // X10 reports presses only, without modifier flags.
                if (buttonEvent.IsRelease)
                    return;
                break;

            case MouseTrackingMode.Normal:
            case MouseTrackingMode.Highlight:
            case MouseTrackingMode.ButtonEvent:
            case MouseTrackingMode.AnyEvent:
                button |= buttonEvent.ModifierFlags;
                break;

            default:
                return;
        }
        SendMouseReport(button, buttonEvent.Position.Column, buttonEvent.Position.Line);
    }

    void HandleMouseMove(InputEvents.MouseMoveEvent moveEvent)
    {
        // Motion is reported in AnyEvent mode, and in ButtonEvent mode only while a button is
        // held. Repeats of the last position are skipped. 32 is added for motion, so a left-button
        // drag sends 32 and a free move in AnyEvent sends 35.
        int button = lastButton;
        switch (mouseMode)
        {
            case MouseTrackingMode.ButtonEvent:
            case MouseTrackingMode.AnyEvent:
                if (mouseMode == MouseTrackingMode.ButtonEvent && button == NoButton)
                    return;
                if (moveEvent.Position == lastMousePosition)
                    return;
                lastMousePosition = moveEvent.Position;
                SendMouseReport(button + 32, moveEvent.Position.Column, moveEvent.Position.Line);
                break;
        }
    }

    void HandleMouseWheel(InputEvents.MouseWheelEvent wheelEvent)
    {
        var position = wheelEvent.Position;
        // Wheel up gives 64 and wheel down or zero delta gives 65. Wheel events are not reported
        // in X10 mode.
        int button = 64 + (wheelEvent.Delta <= 0 ? 1 : 0);
        switch (mouseMode)
        {
            case MouseTrackingMode.Normal:
            case MouseTrackingMode.Highlight:
            case MouseTrackingMode.ButtonEvent:
            case MouseTrackingMode.AnyEvent:
                break;

            default:
                return;
        }
        button |= wheelEvent.ModifierFlags;
        SendMouseReport(button, position.Column, position.Line);
    }

    protected bool SendBytes(byte[] data, ChannelDataArgs args)
    {
        // Returns false when no TerminalInput is set.
        return (TerminalInput?.SendTerminalInput(data, args)).GetValueOrDefault();
    }

    /// <summary>
    /// Adds the protocol's offset of 32 and caps the result at 0xFF, so every value of 223 or more
    /// encodes as 0xFF.
    /// </summary>
    static byte EncodeCoordinate(int value)
    {
        int encoded = value + 32;
        if (encoded >= 0xFF)
            return 0xFF;
        return (byte)encoded;
    }

    public bool SendKey(PortableKeyCode key, bool flag, PortableKeyModifiers modifiers)
    {
        // The encoder chooses the sequence from the key and the keypad and cursor-key modes.
        var sequence = keyEncoder.Encode(key, keypadApplicationMode, cursorKeysApplicationMode, flag);
        if (sequence != null)
        {
            // Single-character results are sent unchanged, and modifiers are not applied to them.
            if (sequence.Length > 1)
            {
                sequence = sequence.Insert(0, "\x1B");
                // Modifier parameter is 1 plus the flags Shift 1, Alt 2, Control 4, so
                // Control+Shift gives 6.
                int modifierCode = 0;
                if ((modifiers & PortableKeyModifiers.Control) != 0)
                    modifierCode |= 1 << 2;
                if ((modifiers & PortableKeyModifiers.Alt) != 0)
                    modifierCode |= 1 << 1;
                if ((modifiers & PortableKeyModifiers.Shift) != 0)
                    modifierCode |= 1 << 0;

                if (modifierCode != 0)
                {
                    modifierCode = modifierCode + 1;
                    // An SS3 form ESC O x is rewritten as ESC [1;m x; any other form gets ;m
                    // before its final character. If the encoder returned "OA", Control would turn
                    // ESC O A into ESC [1;5A.
                    if (sequence.Length == 3 && sequence[0] == 0x1B && sequence[1] == 'O')
                        sequence = "\x1B[1;" + modifierCode + sequence[2];
                    else
                        sequence = sequence.Insert(sequence.Length - 1, ";" + modifierCode.ToString());
                }
            }
            // Returns true only when the bytes were actually sent.
            if (SendBytes(System.Text.Encoding.UTF8.GetBytes(sequence), ChannelDataArgs.Typed))
                return true;
        }

        return false;
    }

    public int AppendAndReset(string text)
    {
        // Returns the document's line count after the append and moves the cursor to the origin.
        Buffer.Append(text);
        var lineCount = Buffer.Document.LineCount;
        Cursor = new LineCursor();
        return lineCount;
    }
    
    public void ClearBuffer()
    {
        Buffer.Clear();
    }

    public int InsertLine(string text, LineMarker marker)
    {
        var buffer = Buffer;
        // The new line goes after the last document line, and its absolute index is returned.
        var line = buffer.Document.LineCount;
        buffer.InsertLines(line, 1);
        if (marker != null)
            buffer.Attributes.SetMarker(line, marker);
        buffer.Document.ReplaceLineSubstring(new SourceCoordinates(line, 0), 0, text);
        // The cursor goes to the end of the inserted text, using a line relative to the window
        // start.
        Cursor = new LineCursor(text.Length, line - buffer.WindowStart);
        return line;
    }

    public TerminalLines GetBlocks(int firstLine, int maxLines = int.MaxValue)
    {
        var buffer = Buffer;
        var endLine = Math.Min(buffer.Document.LineCount, firstLine + maxLines);
        var blocks = new List<TerminalLines.TextBlock2>();
        var blockStart = firstLine;
        var blockLines = new List<string>();
        for (int line = firstLine; line < endLine; line++)
        {
            var info = buffer.Attributes.GetAttributes(line);
            var lineText = buffer.Document.GetLine(line);
            blockLines.Add(lineText);
            if (!info.IsWrapped)
            {
                blocks.Add(new TerminalLines.TextBlock2(blockStart, blockLines.ToArray()));
                blockLines.Clear();
                blockStart = line + 1;
            }
        }
        if (blockLines.Count > 0)
            blocks.Add(new TerminalLines.TextBlock2(blockStart, blockLines.ToArray()));
        return new TerminalLines(blocks.ToArray());
    }

    public void ReplaceLine(int line, LineMarker marker, string text)
    {
        var buffer = Buffer;
        // Out-of-range lines and lines whose marker differs from the given one are left unchanged.
        if (line < 0 || line >= buffer.Document.LineCount)
            return;
        if (buffer.Attributes.GetAttributes(line).Marker != marker)
            return;
        // Replaces the whole line text.
        buffer.Document.ReplaceLineSubstring(new SourceCoordinates(line, 0), buffer.Document.GetLine(line).Length, text);
        int visibleLine = line - buffer.WindowStart;
        // The cursor moves to the end of the new text only when it is on this line of the visible
        // window.
        if (visibleLine == Cursor.Line)
            Cursor = new LineCursor(text.Length, visibleLine);
    }
}

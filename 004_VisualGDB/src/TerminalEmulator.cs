/*
 * A Windows Forms terminal control that turns keystrokes, pastes and mouse-wheel moves into bytes
 * for a remote session, and feeds remote output into its view. Keys arrive through WndProc,
 * ProcessDialogKey, OnKeyDown and OnKeyPress, and each is handled in one of three ways: handled
 * locally (paste, copy, scroll), translated by MapKeyCode and offered to the view's SendKey, or
 * encoded as UTF-8 text. Text and the view's own input both end in SendBytes, which raises
 * DataSent, through UiInvoker when one is set. Output goes the other way: AppendOutput may run on
 * any thread and collects text in pendingStr under PendingStrLock, then posts a drain to the UI
 * thread. A 200 ms timer drains whatever is left and resets the counter that limits those posts.
 */
using System;
using System.Text;
using System.Windows.Forms;
using ManagedLibSSH2;
using ManagedLibSSH2.Settings;
using ObjectSystemTypes;
using System.IO;
using System.Threading;
using System.ComponentModel;
using System.Media;
using Dravidor.ObjectSystem.Keyboard;
using System.Runtime.InteropServices;
using ZalmeZa.Terminal;

public class TerminalEmulator : TerminalColorBase, IGenericWindow
{
    /// <summary>
    /// May be null; every use below checks for null first, so a missing settings object simply
    /// turns the optional features off.
    /// </summary>
    public GlobalSettings Preferences;

    BeepMode beepMode;
    [Category("Terminal")]
    public BeepMode BellMode { get { return beepMode; } set { beepMode = value; } }

    string beepFile;
    [Category("Terminal")]
    public string WaveFilePath { get { return beepFile; } set { beepFile = value; } }

    /// <summary>
    /// Plays the bell as BellMode selects. A WaveFile mode with no path does nothing, and any error
    /// while loading or playing the wave is swallowed. PlaySync blocks the calling thread until the
    /// sound ends.
    /// </summary>
    void PlayBell()
    {
        switch (BellMode)
        {
            case BeepMode.ConsoleBeep:
                System.Console.Beep();
                break;
            case BeepMode.WaveFile:
                if (WaveFilePath != null)
                    try
                    {
                        System.Media.SoundPlayer sp = new SoundPlayer(WaveFilePath);
                        sp.PlaySync();
                    }
                    catch
                    {
                    }
                break;
            case BeepMode.SystemBeep:
                // The flag value is the winmm SND_ALIAS flag, so the string is treated as the name
                // of a system sound alias rather than a file path.
                PlaySound(".Default", UIntPtr.Zero, 0x00010000);
                break;
        }
    }
    [DllImport("winmm.dll", EntryPoint = "PlaySound", SetLastError = true)]
    static extern bool PlaySound(string s, UIntPtr hmod, uint fdwSound);
    /// <summary>
    /// Uses UiInvoker when one is set, so the sound is played on the thread it runs; otherwise
    /// plays on the current thread.
    /// </summary>
    protected override void RingBell()
    {
        if (UiInvoker == null)
            PlayBell();
        else
            UiInvoker.Invoke(new ThreadStart(PlayBell));
    }

    /// <summary>
    /// Optional marshaller used by RingBell and SendBytes, and handed to ScreenChanged subscribers
    /// so they can marshal their own work.
    /// </summary>
    ThreadRunner uiInvoker;
    public ThreadRunner UiInvoker { get { return uiInvoker; } set { uiInvoker = value; } }

    /// <summary>
    /// Carries the new visible size in columns and lines, plus the invoker, so handlers can resize
    /// a remote pseudo-terminal on the right thread.
    /// </summary>
    public delegate void ScreenChangedHandler(TerminalEmulator sender, int Columns, int Lines, ThreadRunner invoke);
    public event ScreenChangedHandler ScreenChanged { add { screenChangedSubscribers += value; } remove { screenChangedSubscribers -= value; } }

    /// <summary>
    /// The base runs first, so visibleColumns and visibleLines already hold the new size when
    /// subscribers are called; with no subscribers nothing is raised.
    /// </summary>
    protected override void OnViewportChanged()
    {
        base.OnViewportChanged();
        if (screenChangedSubscribers == null)
            return;
        screenChangedSubscribers(this, visibleColumns, visibleLines, UiInvoker);
    }

    /// <summary>
    /// CreateView below builds a TerminalEmulator2, which is the type this cast expects.
    /// </summary>
    public TerminalEmulator2 Emulator { get { return (TerminalEmulator2)View; } }

    /// <summary>
    /// InitializeComponent starts the output timer. The view's own input is routed through
    /// TerminalInputSender into SendBytes, and a reset of the view discards output that is still
    /// queued.
    /// </summary>
    public TerminalEmulator()
    {
        InitializeComponent();
        base.ShowScrollbars = false;
        Emulator.TerminalInput = new TerminalInputSender(this);
        Emulator.ResetRequested += new EventHandler(Doc_RequestClearSelection);
    }

    protected override TerminalView CreateView(ITerminalHost host)
    {
        return new TerminalEmulator2(host);
    }

    /// <summary>
    /// Adds '.' and '-' to whatever the base accepts as word characters, so a token such as a
    /// dotted host name or a hyphenated file name is treated as a single word.
    /// </summary>
    protected override bool IsWordChar(char c)
    {
        if (c == '.')
            return true;
        if (c == '-')
            return true;
        return base.IsWordChar(c);
    }


    #region WndProc handler

    const int WM_KEYDOWN = 0x0100;

    /// <summary>
    /// For WM_KEYDOWN, bit 24 of lParam is the Win32 extended-key flag. It is set only while the
    /// base processes the message, because the OnKeyDown and ForwardKey calls raised inside that
    /// processing read it; it is cleared afterwards so later keys do not inherit it.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WM_KEYDOWN)
        {
            ExtendedKey = ((int)m.LParam & 0x1000000) != 0;
            base.WndProc(ref m);
            ExtendedKey = false;
        }
        else
            base.WndProc(ref m);
    }
    #endregion

    string newLineText;
    public string NewLineText { get { return newLineText; } set { newLineText = value; } }

    ScreenChangedHandler screenChangedSubscribers;
    /// <summary>
    /// True only during processing of a WM_KEYDOWN whose extended flag is set; ForwardKey passes it
    /// on to SendKey.
    /// </summary>
    bool ExtendedKey;

    bool systemKeysEnabled;
    public bool SystemKeysEnabled { get { return systemKeysEnabled; } set { systemKeysEnabled = value; } }

    protected override bool IsReadOnly { get { return false; } }

    /// <summary>
    /// When false, key, key-press and paste handling fall back to the base behaviour and nothing is
    /// sent to the session.
    /// </summary>
    protected virtual bool IsInputEnabled { get { return true; } }

    /// <summary>
    /// Local shortcuts are checked before anything is forwarded, and only when Alt is not held.
    /// Shift+Insert pastes and stops. Ctrl+Insert copies the selection and then still falls
    /// through, so the key also reaches the session. Shift+PageUp or PageDown can scroll the view
    /// instead.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs args)
    {
        if (!IsInputEnabled)
        {
            base.OnKeyDown(args);
            return;
        }
        if (!args.Alt)
        {
            if (args.Shift && !args.Control && args.KeyCode == Keys.Insert)
            {
                PasteClipboard();
                args.SuppressKeyPress = true;
                args.Handled = true;
                return;
            }
            else if (!args.Shift && args.Control && args.KeyCode == Keys.Insert)
            {
                // The dialog appears only while ShowCtrlInsertWarnings is set. Answering No clears
                // the setting and saves it, so the warning is not shown again.
                if (Preferences != null && Preferences.ShowCtrlInsertWarnings &&
                    MessageBox.Show("The text is automatically copied to clipboard when you select it with your mouse. Ctrl-Insert will be now sent to remote computer.\nDo you want to keep being notified about this when you press Ctrl-Insert?",
                    "Terminal", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.No)
                {
                    Preferences.ShowCtrlInsertWarnings = false;
                    Preferences.Save();
                }
                // There is no return after the copy, so control falls through to the base handler
                // and then ForwardKey.
                CopySelection(true);
            }
            else if (Preferences != null && Preferences.ShiftPageXXToScroll && args.Shift && !args.Control && (args.KeyCode == Keys.Prior || args.KeyCode == Keys.Next))
            {
                // Scrolls by one screen: with 24 visible lines, a TopLine of 100 becomes 76 for
                // PageUp and 124 for PageDown.
                if (args.KeyCode == Keys.Prior)
                    TopLine -= visibleLines;
                else
                    TopLine += visibleLines;
                args.SuppressKeyPress = true;
                args.Handled = true;
                return;
            }
        }

        base.OnKeyDown(args);
        // Alt+F4 is kept from the session unless SystemKeysEnabled is set. The base handler has
        // already run at this point.
        if (args.KeyCode == Keys.F4 && args.Alt && !args.Control && !args.Shift && !SystemKeysEnabled)
            return;
        ForwardKey(args);
    }

    /// <summary>
    /// Unlisted keys map to None. Both ShiftKey and LShiftKey map to LeftShift, ControlKey and
    /// LControlKey map to LeftCtrl, and Menu (Alt) maps to LeftAlt, because the generic code does
    /// not say which side was pressed.
    /// </summary>
    private static PortableKeyCode MapKeyCode(Keys code)
    {
        switch(code)
        {
            case Keys.None:return PortableKeyCode.None;
            case Keys.Cancel:return PortableKeyCode.Cancel;
            case Keys.Back:return PortableKeyCode.Back;
            case Keys.Tab:return PortableKeyCode.Tab;
            case Keys.LineFeed:return PortableKeyCode.LineFeed;
            case Keys.Clear:return PortableKeyCode.Clear;
            case Keys.Return:return PortableKeyCode.Enter;
            case Keys.ShiftKey:return PortableKeyCode.LeftShift;
            case Keys.ControlKey:return PortableKeyCode.LeftCtrl;
            case Keys.Menu:return PortableKeyCode.LeftAlt;
            case Keys.Pause:return PortableKeyCode.Pause;
            case Keys.Capital:return PortableKeyCode.CapsLock;
            case Keys.Escape:return PortableKeyCode.Escape;
            case Keys.Space:return PortableKeyCode.Space;
            case Keys.Prior:return PortableKeyCode.PageUp;
            case Keys.Next:return PortableKeyCode.PageDown;
            case Keys.End:return PortableKeyCode.End;
            case Keys.Home:return PortableKeyCode.Home;
            case Keys.Left:return PortableKeyCode.Left;
            case Keys.Up:return PortableKeyCode.Up;
            case Keys.Right:return PortableKeyCode.Right;
            case Keys.Down:return PortableKeyCode.Down;
            case Keys.Select:return PortableKeyCode.Select;
            case Keys.Print:return PortableKeyCode.Print;
            case Keys.Execute:return PortableKeyCode.Execute;
            case Keys.Snapshot:return PortableKeyCode.Snapshot;
            case Keys.Insert:return PortableKeyCode.Insert;
            case Keys.Delete:return PortableKeyCode.Delete;
            case Keys.Help:return PortableKeyCode.Help;
            case Keys.D0:return PortableKeyCode.D0;
            case Keys.D1:return PortableKeyCode.D1;
            case Keys.D2:return PortableKeyCode.D2;
            case Keys.D3:return PortableKeyCode.D3;
            case Keys.D4:return PortableKeyCode.D4;
            case Keys.D5:return PortableKeyCode.D5;
            case Keys.D6:return PortableKeyCode.D6;
            case Keys.D7:return PortableKeyCode.D7;
            case Keys.D8:return PortableKeyCode.D8;
            case Keys.D9:return PortableKeyCode.D9;
            case Keys.A:return PortableKeyCode.A;
            case Keys.B:return PortableKeyCode.B;
            case Keys.C:return PortableKeyCode.C;
            case Keys.D:return PortableKeyCode.D;
            case Keys.E:return PortableKeyCode.E;
            case Keys.F:return PortableKeyCode.F;
            case Keys.G:return PortableKeyCode.G;
            case Keys.H:return PortableKeyCode.H;
            case Keys.I:return PortableKeyCode.I;
            case Keys.J:return PortableKeyCode.J;
            case Keys.K:return PortableKeyCode.K;
            case Keys.L:return PortableKeyCode.L;
            case Keys.M:return PortableKeyCode.M;
            case Keys.N:return PortableKeyCode.N;
            case Keys.O:return PortableKeyCode.O;
            case Keys.P:return PortableKeyCode.P;
            case Keys.Q:return PortableKeyCode.Q;
            case Keys.R:return PortableKeyCode.R;
            case Keys.S:return PortableKeyCode.S;
            case Keys.T:return PortableKeyCode.T;
            case Keys.U:return PortableKeyCode.U;
            case Keys.V:return PortableKeyCode.V;
            case Keys.W:return PortableKeyCode.W;
            case Keys.X:return PortableKeyCode.X;
            case Keys.Y:return PortableKeyCode.Y;
            case Keys.Z:return PortableKeyCode.Z;
            case Keys.LWin:return PortableKeyCode.LWin;
            case Keys.RWin:return PortableKeyCode.RWin;
            case Keys.Apps:return PortableKeyCode.Apps;
            case Keys.Sleep:return PortableKeyCode.Sleep;
            case Keys.NumPad0:return PortableKeyCode.NumPad0;
            case Keys.NumPad1:return PortableKeyCode.NumPad1;
            case Keys.NumPad2:return PortableKeyCode.NumPad2;
            case Keys.NumPad3:return PortableKeyCode.NumPad3;
            case Keys.NumPad4:return PortableKeyCode.NumPad4;
            case Keys.NumPad5:return PortableKeyCode.NumPad5;
            case Keys.NumPad6:return PortableKeyCode.NumPad6;
            case Keys.NumPad7:return PortableKeyCode.NumPad7;
            case Keys.NumPad8:return PortableKeyCode.NumPad8;
            case Keys.NumPad9:return PortableKeyCode.NumPad9;
            case Keys.Multiply:return PortableKeyCode.Multiply;
            case Keys.Add:return PortableKeyCode.Add;
            case Keys.Separator:return PortableKeyCode.Separator;
            case Keys.Subtract:return PortableKeyCode.Subtract;
            case Keys.Decimal:return PortableKeyCode.Decimal;
            case Keys.Divide:return PortableKeyCode.Divide;
            case Keys.F1:return PortableKeyCode.F1;
            case Keys.F2:return PortableKeyCode.F2;
            case Keys.F3:return PortableKeyCode.F3;
            case Keys.F4:return PortableKeyCode.F4;
            case Keys.F5:return PortableKeyCode.F5;
            case Keys.F6:return PortableKeyCode.F6;
            case Keys.F7:return PortableKeyCode.F7;
            case Keys.F8:return PortableKeyCode.F8;
            case Keys.F9:return PortableKeyCode.F9;
            case Keys.F10:return PortableKeyCode.F10;
            case Keys.F11:return PortableKeyCode.F11;
            case Keys.F12:return PortableKeyCode.F12;
            case Keys.F13:return PortableKeyCode.F13;
            case Keys.F14:return PortableKeyCode.F14;
            case Keys.F15:return PortableKeyCode.F15;
            case Keys.F16:return PortableKeyCode.F16;
            case Keys.F17:return PortableKeyCode.F17;
            case Keys.F18:return PortableKeyCode.F18;
            case Keys.F19:return PortableKeyCode.F19;
            case Keys.F20:return PortableKeyCode.F20;
            case Keys.F21:return PortableKeyCode.F21;
            case Keys.F22:return PortableKeyCode.F22;
            case Keys.F23:return PortableKeyCode.F23;
            case Keys.F24:return PortableKeyCode.F24;
            case Keys.NumLock:return PortableKeyCode.NumLock;
            case Keys.Scroll:return PortableKeyCode.Scroll;
            case Keys.LShiftKey:return PortableKeyCode.LeftShift;
            case Keys.RShiftKey:return PortableKeyCode.RightShift;
            case Keys.LControlKey:return PortableKeyCode.LeftCtrl;
            case Keys.RControlKey:return PortableKeyCode.RightCtrl;
            case Keys.LMenu:return PortableKeyCode.LWin;
            case Keys.RMenu:return PortableKeyCode.RWin;
            case Keys.BrowserBack:return PortableKeyCode.BrowserBack;
            case Keys.BrowserForward:return PortableKeyCode.BrowserForward;
            case Keys.BrowserRefresh:return PortableKeyCode.BrowserRefresh;
            case Keys.BrowserStop:return PortableKeyCode.BrowserStop;
            case Keys.BrowserSearch:return PortableKeyCode.BrowserSearch;
            case Keys.BrowserFavorites:return PortableKeyCode.BrowserFavorites;
            case Keys.BrowserHome:return PortableKeyCode.BrowserHome;
            case Keys.VolumeMute:return PortableKeyCode.VolumeMute;
            case Keys.VolumeDown:return PortableKeyCode.VolumeDown;
            case Keys.VolumeUp:return PortableKeyCode.VolumeUp;
            case Keys.MediaNextTrack:return PortableKeyCode.MediaNextTrack;
            case Keys.MediaPreviousTrack:return PortableKeyCode.MediaPreviousTrack;
            case Keys.MediaStop:return PortableKeyCode.MediaStop;
            case Keys.MediaPlayPause:return PortableKeyCode.MediaPlayPause;
            case Keys.LaunchMail:return PortableKeyCode.LaunchMail;
            case Keys.SelectMedia:return PortableKeyCode.SelectMedia;
            case Keys.LaunchApplication1:return PortableKeyCode.LaunchApplication1;
            case Keys.LaunchApplication2:return PortableKeyCode.LaunchApplication2;
            case Keys.OemSemicolon:return PortableKeyCode.OemSemicolon;
            case Keys.Oemplus:return PortableKeyCode.OemPlus;
            case Keys.Oemcomma:return PortableKeyCode.OemComma;
            case Keys.OemMinus:return PortableKeyCode.OemMinus;
            case Keys.OemPeriod:return PortableKeyCode.OemPeriod;
            case Keys.OemQuestion:return PortableKeyCode.OemQuestion;
            case Keys.Oemtilde:return PortableKeyCode.OemTilde;
            case Keys.OemOpenBrackets:return PortableKeyCode.OemOpenBrackets;
            case Keys.OemPipe:return PortableKeyCode.OemPipe;
            case Keys.OemCloseBrackets:return PortableKeyCode.OemCloseBrackets;
            case Keys.OemQuotes:return PortableKeyCode.OemQuotes;
            case Keys.Oem8:return PortableKeyCode.Oem8;
            case Keys.OemBackslash:return PortableKeyCode.OemBackslash;
            case Keys.Attn:return PortableKeyCode.DbeNoRoman;
            case Keys.EraseEof:return PortableKeyCode.EraseEof;
            case Keys.Play:return PortableKeyCode.Play;
            case Keys.Zoom:return PortableKeyCode.DbeNoCodeInput;
            case Keys.NoName:return PortableKeyCode.NoName;
            case Keys.Pa1:return PortableKeyCode.DbeEnterDialogConversionMode;
            case Keys.OemClear:return PortableKeyCode.OemClear;
            default:
                return PortableKeyCode.None;
        }

    }

    /// <summary>
    /// Builds a modifier set from Control, Alt and Shift and offers the mapped key to the view; for
    /// example, Ctrl+Up becomes Up with Control. When SendKey reports the key as consumed,
    /// SuppressKeyPress stops OnKeyPress from sending a character for it as well. Otherwise the key
    /// press goes on and is sent as text.
    /// </summary>
    public void ForwardKey(KeyEventArgs args)
    {
        if (AcceptUserInput)
        {
            PortableKeyCode pc = MapKeyCode(args.KeyCode);
            PortableKeyModifiers mod = PortableKeyModifiers.None;
            if (args.Control)
                mod |= PortableKeyModifiers.Control;
            if (args.Alt)
                mod |= PortableKeyModifiers.Alt;
            if (args.Shift)
                mod |= PortableKeyModifiers.Shift;

            if (Emulator.SendKey(pc, ExtendedKey, mod))
            {
                args.SuppressKeyPress = true;
                return;
            }
        }
    }

    /// <summary>
    /// Sends ESC followed by the character, so Alt+x goes out as the bytes 0x1B 0x78. Returns false
    /// when preferences are missing or the option is off, which leaves the key to the caller.
    /// </summary>
    public bool SendAltCharacter(char c)
    {
        if (Preferences == null || !Preferences.SendAltPlusLetterToSession)
            return false;

        SendText("" + (char)0x1b + c, ChannelDataArgs.Exclusive);
        return true;
    }

    private bool AcceptUserInput = true;

    /// <summary>
    /// By default Backspace is sent as a single DEL (0x7F). Set this to null or empty to send the
    /// raw backspace character (8) instead.
    /// </summary>
    public string BackspaceText = new string('\u007F', 1);

    /// <summary>
    /// Backspace is replaced by BackspaceText and Enter ('\r') by NewLineText when these are set;
    /// any other character goes out as its UTF-8 bytes, so 'é' is sent as the two bytes C3 A9.
    /// </summary>
    protected override void OnKeyPress(KeyPressEventArgs args)
    {
        if (!IsInputEnabled)
        {
            base.OnKeyPress(args);
            return;
        }

        if (args.KeyChar == 8 && !string.IsNullOrEmpty(BackspaceText))
        {
            SendText(BackspaceText, ChannelDataArgs.Typed);
            return;
        }
        if (args.KeyChar == '\r' && NewLineText != null)
        {
            SendText(NewLineText, ChannelDataArgs.Typed);
            return;
        }    

        SendText(new string(args.KeyChar,1), ChannelDataArgs.Typed);
    }

    public event TerminalInputHandler DataSent;
    protected void SendText(string text, ChannelDataArgs flags)
    {
        SendBytes(Encoding.UTF8.GetBytes(text), flags);
    }
    /// <summary>
    /// Always returns true, even when nothing is subscribed. With UiInvoker set, the event is
    /// raised later with the same array, so a caller must not reuse that array after the call.
    /// </summary>
    protected bool SendBytes(byte[] buffer, ChannelDataArgs flags)
    {
        if (DataSent != null)
        {
            if (UiInvoker != null)
                UiInvoker.BeginInvoke(new ThreadStart(delegate { DataSent(this, buffer, flags); }));
            else
                DataSent(this, buffer, flags);
        }
        return true;
    }

    /// <summary>
    /// Unless Alt is held, and when the preference is on, each wheel event sends one Up or Down
    /// arrow, whatever the size of Delta. If the view does not take the key, the base scrolls as
    /// usual.
    /// </summary>
    protected override void OnMouseWheel(MouseEventArgs e)
    {
        if ((Control.ModifierKeys & Keys.Alt) != Keys.Alt && Preferences != null && Preferences.EmulateDirectionKeysWithMouseWheel)
        {
            if (Emulator.SendKey(e.Delta > 0 ? PortableKeyCode.Up : PortableKeyCode.Down, false, PortableKeyModifiers.None))
                return;
        }
        base.OnMouseWheel(e);
    }

    /// <summary>
    /// Removes every CR before sending, so "a\r\nb" is sent as "a\nb". An empty clipboard (null
    /// text) sends nothing. Any error is shown in a message box rather than thrown to the caller.
    /// </summary>
    public override void PasteClipboard()
    {
        try
        {
            if (!IsInputEnabled)
            {
                base.PasteClipboard();
                return;
            }
            string text = ClipboardHelper.GetText(this.Handle);
            if (text == null)
                return;
            text = text.Replace("\r", "");
            SendText(text, ChannelDataArgs.Pasted);
        }
        catch(Exception ex)
        {
            MessageBox.Show(ex.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Output that has arrived but is not yet written to the view; it is only read or replaced
    /// under PendingStrLock.
    /// </summary>
    string pendingStr;
    object PendingStrLock = new object();
    /// <summary>
    /// Counts the UI-thread posts made since the last timer tick, so a burst of output cannot flood
    /// the message queue.
    /// </summary>
    int WatchdogCounter;
    const int MaxWatchdogCounter = 8;

    /// <summary>
    /// Safe to call from a receiving thread. The text is appended first, so it is never lost even
    /// when no post is made. Interlocked.Increment returns 1 through 7 for the first seven calls
    /// after a tick, and only those post a drain; later calls wait for the timer, up to 200 ms. A
    /// call made on the UI thread posts nothing, and BeginInvoke errors are swallowed; in both
    /// cases the timer drains the text.
    /// </summary>
    public void AppendOutput(string str)
    {
        lock (PendingStrLock)
            pendingStr += str;
        if (Interlocked.Increment(ref WatchdogCounter) < MaxWatchdogCounter)
        {
            try
            {
                if (InvokeRequired)
                    BeginInvoke(new ThreadStart(ProcessPendingStringInMainThread));
            }
            catch 
            { }
        }
    }

    /// <summary>
    /// Takes the whole queued text and clears it under the lock, then writes it outside the lock so
    /// AppendOutput is not held up by rendering. Extra posts find null and do nothing.
    /// </summary>
    void ProcessPendingStringInMainThread()
    {
        string locStr;
        lock (PendingStrLock)
        {
            locStr = pendingStr;
            pendingStr = null;
        }

        if (locStr != null)
            Emulator.Write(locStr);
    }

    /// <summary>
    /// Resets the post budget and then drains, so whatever was held back by the watchdog appears
    /// within one timer interval.
    /// </summary>
    void timer_Tick(object sender, EventArgs e)
    {
        WatchdogCounter = 0;
        ProcessPendingStringInMainThread();
    }

    /// <summary>
    /// Closes any open log before opening the next one, and a null path just turns logging off.
    /// FileMode.Create truncates an existing file, and FileShare.Read lets other programs read it
    /// while it is being written.
    /// </summary>
    FileStream fsLogFile;
    public void SetLogFile(string file)
    {
        if (fsLogFile != null)
        {
            fsLogFile.Dispose();
            fsLogFile = null;
        }

        if (file != null)
            fsLogFile = File.Open(file, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
    }

    /// <summary>
    /// Copies the field to a local first, so a SetLogFile call on another thread cannot null the
    /// stream between the check and the write. Each write is flushed, and I/O errors are ignored so
    /// logging never stops the session.
    /// </summary>
    public void WriteLog(byte[] buffer, int idx, int count)
    {
        try
        {
            FileStream fs = fsLogFile;
            if (fs != null)
            {
                fs.Write(buffer, idx, count);
                fs.Flush();
            }
        }
        catch { }
    }

    bool directKeyInput;
    public bool DirectKeyInput { get { return directKeyInput; } set { directKeyInput = value; } }

    int bufferSize;
    public int BufferSize { get { return bufferSize; } set { bufferSize = value; } }

    /// <summary>
    /// With DirectKeyInput set, keys that the form would treat as dialog keys go to the session
    /// instead. Esc sends ESC, and Ctrl+letter sends its control code, so Ctrl+A is 1 and Ctrl+C is
    /// 3. F1 to F12 go through OnKeyDown, and returning true marks the key as handled. Any other
    /// key goes to the base.
    /// </summary>
    protected override bool ProcessDialogKey(Keys keyData)
    {
        if (DirectKeyInput)
        {
            KeyEventArgs e = new KeyEventArgs(keyData);
            if (!e.Control && !e.Shift && !e.Alt && e.KeyCode == Keys.Escape)
                SendText("" + (char)0x1b, ChannelDataArgs.Exclusive);
            else if (e.Control && !e.Alt && !e.Shift && e.KeyCode >= Keys.A && e.KeyCode <= Keys.Z)
                SendText("" + (char)(1 + (e.KeyCode - Keys.A)), ChannelDataArgs.Exclusive);
            else if (e.KeyCode >= Keys.F1 && e.KeyCode <= Keys.F12)
                OnKeyDown(e);
            else
                return base.ProcessDialogKey(keyData);
            return true;
        }
        else
            return base.ProcessDialogKey(keyData);
    }

    System.Windows.Forms.Timer timer;
    System.ComponentModel.IContainer components;
    /// <summary>
    /// Disposing components stops the output timer, and SetLogFile(null) closes the log stream.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
            components.Dispose();
        if (disposing)
            SetLogFile(null);
        base.Dispose(disposing);
    }

    /// <summary>
    /// The timer, owned by components, starts at once and ticks every 200 ms to drain pending
    /// output.
    /// </summary>
    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        this.timer = new System.Windows.Forms.Timer(components);
        this.SuspendLayout();
        // 
        // timer
        // 
        this.timer.Enabled = true;
        this.timer.Interval = 200;
        this.timer.Tick += new System.EventHandler(this.timer_Tick);
        // 
        // TerminalEmulatorControl
        // 
        this.AutoScaleDimensions = new System.Drawing.SizeF(10F, 18F);
        this.HorizontalScrollVisible = true;
        this.Name = "TerminalEmulatorControl";
        this.ResumeLayout(false);

    }

    /// <summary>
    /// Maps the interface's Resize event onto the control's own Resize event.
    /// </summary>
    event EventHandler IGenericWindow.Resize
    {
        add
        {
            this.Resize += value;
            
        }
        remove
        {
            this.Resize -= value;
        }
    }

    /// <summary>
    /// Runs when the view asks for a reset, and drops output that was queued but not yet written,
    /// so it does not appear after the reset.
    /// </summary>
    void Doc_RequestClearSelection(object sender, EventArgs e)
    {
        lock (PendingStrLock)
        {
            pendingStr = null;
        }
    }

    /// <summary>
    /// Adapter given to the view as its TerminalInput, so input the view makes itself goes through
    /// the same SendBytes and DataSent path as typed keys.
    /// </summary>
    class TerminalInputSender : ITerminalChannel
    {
        TerminalEmulator parent;

        public TerminalInputSender(TerminalEmulator parent)
        {
            this.parent = parent;
        }

        public bool SendTerminalInput(byte[] bytes, ChannelDataArgs flags)
        {
            return parent.SendBytes(bytes, flags);
        }
    }
}

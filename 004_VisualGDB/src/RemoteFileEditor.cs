/*
 * Shows a remote text file in an undoable editor and writes edits back over an SSH connection. The
 * constructor starts a background thread that reads the file through an SFTP stream, chunk by
 * chunk. Each partial text and the final text are posted to the UI thread with BeginInvoke, where
 * they replace the document; the final update also restores the initial cursor position and raises
 * Loaded. Saving uploads the text to a temporary file with a GUID name and copies it over the
 * target with a shell cat command. If that command fails, a sudo retry is offered, and the
 * temporary file is deleted whatever the outcome.
 */
using System;
using System.ComponentModel;
using System.Text;
using System.Windows.Forms;
using System.Threading;
using ManagedLibSSH2;
using ManagedLibSSH2.Settings;

public class RemoteFileEditor : UndoableEditor {
    private SshConnectionInfo m_Connection;
    public readonly string FilePath;
    private readonly TextDocument.TextPosition m_InitialPosition;
    private Thread myThread;
    private GlobalSettings m_GlobalSettings;

    /// <summary>
    /// Optional callback that LogException uses in place of a message box.
    /// </summary>
    private Action<Exception> errorHandler;
    private IContainer components;

    /// <summary>
    /// Raised on the UI thread when loading ends, on success and on failure alike.
    /// </summary>
    public event EventHandler Loaded;

    private void LogException(Exception e)
    {
        if (errorHandler != null)
            errorHandler(e);
        else
            MessageBox.Show(e.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    /// <summary>
    /// Wraps the value in single quotes and turns each embedded quote into close-quote, escaped
    /// quote, reopen, so the shell reads one literal word. Example: it's becomes 'it'\''s', and
    /// null becomes ''.
    /// </summary>
    private static string QuoteShellArgument(string value)
    {
        return "'" + (value ?? "").Replace("'", "'\\''") + "'";
    }

    /// <summary>
    /// Runs on the worker thread. All editor work is posted with BeginInvoke, which relies on the
    /// handle the constructor creates before starting this thread.
    /// </summary>
    private void ThreadProc()
    {
        try
        {
            string fileContents = "";
            using (SourceStream fs = m_Connection.OpenSFTPStream(FilePath))
            {
                ChannelDecoder enc = new ChannelDecoder();
                // The read buffer is 1 << 16 = 65536 bytes.
                byte[] buf = new byte[1 << 16];
                for(;;)
                {
                    int count = fs.Read(buf, 0, buf.Length);
                    // A read that returns zero or less ends the loop.
                    if (count <= 0)
                        break;
                    fileContents += enc.Decode(buf, 0, count);
                    // Posts the text read so far so the editor fills in as the file arrives. The
                    // delegate captures the variable rather than its value, so it shows whatever
                    // fileContents holds when it runs. Failures in these partial updates are
                    // ignored.
                    BeginInvoke(new ThreadStart(delegate
                                                    {
                                                        try
                                                        {
                                                            TextEditor editor = new TextEditor();
                                                            editor.DefaultLineEnding = TextDocument.LineEnding.LineFeed;
                                                            editor.LoadText(fileContents);

                                                            SetDocument(editor);
                                                        }
                                                        catch
                                                        {
                                                        }
                                                    }));
                }
            }


            // Final update: loads the whole text with LF as the default line ending, then turns
            // back on the notifications the constructor suppressed.
            BeginInvoke(new ThreadStart(delegate
                                            {
                                                try
                                                {
                                                    TextEditor editor = new TextEditor();
                                                    editor.DefaultLineEnding = TextDocument.LineEnding.LineFeed;
                                                    editor.LoadText(fileContents);

                                                    SetDocument(editor);
                                                    NotificationsSuppressed = false;
                                                    // A failed cursor move is swallowed so that it
                                                    // cannot keep Loaded from being raised.
                                                    try
                                                    {
                                                        if (m_InitialPosition.IsValid)
                                                            MoveCursorTo(m_InitialPosition, ReadonlyTextBrowser.CursorMoveHint.Unspecified);
                                                    }
                                                    catch
                                                    {
                                                    }
                                                    if (Loaded != null)
                                                        Loaded(this, EventArgs.Empty);
                                                }
                                                catch (Exception ex)
                                                {
                                                    // The error path also turns notifications back on
                                                    // and raises Loaded, so both paths end the same way.
                                                    NotificationsSuppressed = false;
                                                    LogException(ex);
                                                    if (Loaded != null)
                                                        Loaded(this, EventArgs.Empty);
                                                }
                                            }));
        }
        catch (Exception e)
        {
            // Open and read failures are reported on the UI thread. Exceptions from the handler or
            // from Loaded handlers are swallowed here.
            BeginInvoke(new ThreadStart(delegate
                                            {
                                                try
                                                {
                                                    LogException(e);
                                                    if (Loaded != null)
                                                        Loaded(this, EventArgs.Empty);
                                                }
                                                catch
                                                {
                                                }
                                            }));
        }
    }

    /// <summary>
    /// Returns true only when SaveFile completes. A declined sudo prompt returns false without a
    /// report; any other error is logged first.
    /// </summary>
    public bool TrySave()
    {
        try
        {
            SaveFile();
            return true;
        }
        catch (Exception e)
        {
            if (e is OperationCanceledException)
                return false;
            LogException(e);
            return false;
        }
    }

    public void SaveFile()
    {
        // A fresh GUID gives each save its own temporary path under the configured directory.
        string tempFileName = m_GlobalSettings.Editor.TemporaryDirectory + "/" + Guid.NewGuid().ToString() + ".txt";
        try
        {
            string txt = Lines.Describe();
            // Conversion is offered only when the text contains CRLF; declining uploads the text
            // unchanged.
            if(txt.Contains("\r\n") && MessageBox.Show("Convert CRLF line endings to LF endings?", "SmarTTY", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                Lines.SetLineEnding(TextDocument.LineEnding.LineFeed);
                txt = Lines.Describe();
            }

            // The text is uploaded as UTF-8, and the stream is created with the exact byte length.
            byte[] data = Encoding.UTF8.GetBytes(txt);
            using (DestinationStream fs = m_Connection.CreateFileTransferStream(tempFileName, data.Length, default(DateTime), null))
                fs.Write(data, 0, data.Length);

            // Shell redirection writes the temporary file's contents into the existing target
            // path.
            string cmd = string.Format("cat {0} > {1}", QuoteShellArgument(tempFileName), QuoteShellArgument(FilePath));

            // A non-null result counts as success and clears Modified.
            if (m_Connection.RunCommand(cmd, true, null) != null)
            {
                Modified = false;
                return;
            }

            // Declining throws OperationCanceledException, which TrySave turns into a silent
            // false. The finally block still removes the temporary file.
            if (MessageBox.Show("Failed to overwrite " + FilePath + ". Try again with sudo?", "SmarTTY", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                throw new OperationCanceledException();

            // The whole cat command is quoted once more so that sudo runs it inside one sh -c,
            // which performs the redirection with elevated rights.
            string sudoCmd = "sudo sh -c " + QuoteShellArgument(cmd);

            ShellChannel ss = m_Connection.OpenChannel(sudoCmd, "xterm", ChannelOptions.Normal);
            // If the scope throws, the channel is closed on a best-effort basis and the original
            // exception is rethrown.
            try
            {
                using (var conv = new ShellCommandScope(ss, sudoCmd))
                    conv.Run();
            }
            catch
            {
                try { ss.Close(); } catch { }
                throw;
            }
            

            try
            {
                // Writes one byte to ss.k1 and ignores any error.
                ss.k1.Write(new byte[] { 0x03 }, 0, 1);
            }
            catch { }

            ss.Close();
            // A nonzero Available after closing is reported as the sudo exit code. The save then
            // fails and Modified stays set.
            if (ss.Available != 0)
                throw new Exception("Sudo exited with code " + ss.Available);
            Modified = false;
        }
        finally
        {
            // Runs after success, failure or cancellation. Quoting passes the temporary path as
            // one argument.
            m_Connection.RunCommand("rm " + QuoteShellArgument(tempFileName), true, null);
        }
    }

    public RemoteFileEditor()
    {
        InitializeComponent();

    }

    /// <summary>
    /// Suppresses notifications until the final load, then creates the handle before the worker
    /// starts so that its BeginInvoke calls have a window to post to. The settings and the error
    /// handler are assigned after the thread starts.
    /// </summary>
    public RemoteFileEditor(SshConnectionInfo conn, string fileName, GlobalSettings settings, TextDocument.TextPosition initialPosition, Action<Exception> errorHandler = null) : this()
    {
        m_Connection = conn;
        FilePath = fileName;
        NotificationsSuppressed = true;
        m_InitialPosition = initialPosition;
        CreateHandle();
        myThread = new Thread(ThreadProc);
        myThread.Start();
        m_GlobalSettings = settings;
        this.errorHandler = errorHandler;
    }

    /// <summary>
    /// Disposes the component container when disposing, then defers to the base class.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        components = new Container();
    }
}

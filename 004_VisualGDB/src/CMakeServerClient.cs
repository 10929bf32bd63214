using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Dravidor.ProjectSystems.CMake.Session;
using MeldeTia.Tools;
using ZalmeZa.FileFormats;

/// <summary>
/// A client that has CMake configure a project in server mode (cmake -E server, CMake 3.7 to
/// 3.19), for CMake builds that give no file-API reply: it talks the server protocol over the
/// connection (handshake, configure, compute), reads the code model, the CMake input files and
/// the cache, and hands them to the reply loader, which stores them and raises the model. While
/// the server runs, it reports CMake's progress and output, and a change to the CMake files that
/// the server signals starts another run unless DisableAutomaticReload is set.
/// </summary>
internal class CMakeServerClient : ClientBase
{
    /// <summary>
    /// What the server configures: the source and build directories, the -D cache arguments, the
    /// generator, and the port of CMake's debugger (the file-API client passes it to CMake; a
    /// run with a debugger port is a one-time run).
    /// </summary>
    public class Options
    {
        public string SourceDirectory;
        public string BuildDirectory;
        public string[] CacheArguments;
        public string Generator;
        public int DebuggerPort;
    }

    const string MessageStart = "[== \"CMake Server\" ==[";
    const string MessageEnd = "]== \"CMake Server\" ==]";

    readonly ConnectionBase _Connection;
    readonly Options _Options;
    readonly CMakeReplyLoader _Loader;
    readonly object _QueryLock = new object();
    readonly Queue<JSONObject.Dictionary> _Replies = new Queue<JSONObject.Dictionary>();
    readonly Semaphore _ReplySignal = new Semaphore(0, int.MaxValue);
    readonly ManualResetEvent _DisposedEvent = new ManualResetEvent(false);
    readonly List<string> _ServerOutput = new List<string>();

    Thread _ReaderThread;
    bool _Connected, _HelloReceived, _QueryRunning, _Disposed, _Closed;
    Exception _ConnectionError;
    int _NextCookie;

    /// <summary>
    /// The server runs on the build machine over SSH (its paths are that machine's).
    /// </summary>
    public readonly bool IsRemote;

    /// <summary>
    /// A change to the CMake files that the server signals does not start another run.
    /// </summary>
    public bool DisableAutomaticReload;

    public ErrorSink ErrorSink => _Loader;

    public bool IsAvailable => !_Disposed && !_Closed;

    public event CMakeOutputHandler OutputReceived;
    public event EventHandler<StatusEventArgs> StatusChanged;
    public event EventHandler<ErrorEventArgs> ErrorOccurred;

    public CMakeServerClient(ConnectionBase connection, Options options, bool isRemote, CMakeReplyLoader loader)
    {
        _Connection = connection ?? throw new ArgumentNullException(nameof(connection));
        _Options = options;
        IsRemote = isRemote;
        _Loader = loader;
        _Connection.OutputReceived += OnServerOutput;
        _Connection.ErrorOccurred += OnConnectionFailed;
    }

    public void BeginQuery(EventWaitHandle cancellationToken, bool waitSynchronously, object userData)
    {
        if (_Disposed)
            throw new ObjectDisposedException("This CMake client instance has been disposed");

        if (waitSynchronously)
            RunQuery(cancellationToken, userData);
        else
            new Thread(() => RunQuery(cancellationToken, userData)).Start();
    }

    void RunQuery(EventWaitHandle cancellationToken, object userData)
    {
        lock (_QueryLock)
        {
            _QueryRunning = true;
            try
            {
                if (!_Connected)
                    Connect(cancellationToken);

                Request(new JSONObject.Dictionary { ["type"] = "configure", ["cacheArguments"] = _Options.CacheArguments.EnsureNotNull().Select(a => (JSONObject)new JSONObject.String { Value = a }).ToArray() }, cancellationToken);
                Request(new JSONObject.Dictionary { ["type"] = "compute" }, cancellationToken);

                var codeModel = Deserialize<CMakeServerMessage.Reply.CMakeServerCodeModel>(Request(new JSONObject.Dictionary { ["type"] = "codemodel" }, cancellationToken), out var codeModelText);
                codeModel.OriginalText = codeModelText;
                var buildFiles = Deserialize<CMakeServerMessage.Reply.BuildFiles>(Request(new JSONObject.Dictionary { ["type"] = "cmakeInputs" }, cancellationToken), out var buildFilesText);
                buildFiles.OriginalText = buildFilesText;
                var cache = Deserialize<CMakeServerMessage.Reply.Cache>(Request(new JSONObject.Dictionary { ["type"] = "cache" }, cancellationToken), out var cacheText);
                cache.OriginalText = cacheText;

                if (!_Disposed)
                    _Loader.StoreCodeModel(codeModel, buildFiles, cache, userData);
            }
            catch (Exception ex)
            {
                // A disposed client reports nothing; a server that ended before it said hello is a
                // CMake without server mode, and what it printed is reported with the error.
                if (_Disposed)
                    return;
                if (_HelloReceived)
                    ErrorSink.ReportError(ex, null, false);
                else
                    ErrorSink.ReportError(ex, FirstOutputLine(), true);
            }
            finally
            {
                _QueryRunning = false;
                RaiseStatus(new StatusEventArgs(null, 0, 0, true));
            }
        }
    }

    string FirstOutputLine()
    {
        lock (_ServerOutput)
            return _ServerOutput.FirstOrDefault(l => !string.IsNullOrWhiteSpace(l))?.Trim();
    }

    static T Deserialize<T>(JSONObject.Dictionary reply, out string text) where T : class
    {
        text = reply.Format();
        return (T)JsonSerialization.DeserializeValue(typeof(T), reply, true);
    }

    void Connect(EventWaitHandle cancellationToken)
    {
        _Connection.Connect();
        _ReaderThread = new Thread(ReadMessages) { IsBackground = true, Name = "CMake server reader" };
        _ReaderThread.Start();

        var hello = WaitForMessage(cancellationToken);
        if (hello.TryGetString("type") != "hello")
            throw new Exception("Unexpected first message from the CMake server: " + hello.TryGetString("type"));
        _HelloReceived = true;

        // The newest 1.x protocol version that the server supports.
        var versions = (hello.TryLookupValue("supportedProtocolVersions") as JSONObject.List)?.Contents.OfType<JSONObject.Dictionary>().Where(v => v.TryGetInt32("major") == 1).ToArray();
        if (versions == null || versions.Length == 0)
            throw new Exception("The CMake server does not support protocol version 1");
        var version = versions.OrderByDescending(v => v.TryGetInt32("minor") ?? 0).First();

        var handshake = new JSONObject.Dictionary
        {
            ["type"] = "handshake",
            ["protocolVersion"] = new JSONObject.Dictionary { ["major"] = 1, ["minor"] = version.TryGetInt32("minor") },
            ["sourceDirectory"] = _Options.SourceDirectory,
            ["buildDirectory"] = _Options.BuildDirectory,
            ["generator"] = _Options.Generator,
        };
        Request(handshake, cancellationToken);
        _Connected = true;
    }

    /// <summary>
    /// Sends a request and waits for its reply; progress and messages that come before it are
    /// reported as they arrive, and an error reply is thrown.
    /// </summary>
    JSONObject.Dictionary Request(JSONObject.Dictionary request, EventWaitHandle cancellationToken)
    {
        string type = request.TryGetString("type");
        string cookie = (++_NextCookie).ToString();
        request["cookie"] = cookie;
        _Connection.SendLine(MessageStart);
        _Connection.SendLine(request.Format(JSONObject.FormatFlags.SuppressWhitespaces));
        _Connection.SendLine(MessageEnd);

        for (; ; )
        {
            var reply = WaitForMessage(cancellationToken);
            if (reply.TryGetString("inReplyTo") != type || reply.TryGetString("cookie") != cookie)
                continue;
            if (reply.TryGetString("type") == "error")
                throw new Exception(reply.TryGetString("errorMessage") ?? ("CMake failed to handle the '" + type + "' request"));
            if (reply.TryGetString("type") == "reply")
                return reply;
        }
    }

    JSONObject.Dictionary WaitForMessage(EventWaitHandle cancellationToken)
    {
        var handles = DataExtensions.WhereNotNullArray(new WaitHandle[] { _ReplySignal, _DisposedEvent, cancellationToken });
        for (; ; )
        {
            lock (_Replies)
            {
                if (_Replies.Count > 0)
                    return _Replies.Dequeue();
                if (_Closed)
                    throw _ConnectionError ?? new Exception("The CMake server connection was closed");
            }
            if (WaitHandle.WaitAny(handles) != 0)
                throw new OperationCanceledException();
        }
    }

    /// <summary>
    /// Reads the server's messages until the connection ends: progress, messages and signals are
    /// handled here, everything else goes to the request that waits for it.
    /// </summary>
    void ReadMessages()
    {
        var text = new System.Text.StringBuilder();
        bool inMessage = false;
        try
        {
            for (; ; )
            {
                var line = _Connection.ReadLine();
                if (line == null)
                    break;
                line = line.TrimEnd('\r');
                if (line == MessageStart)
                {
                    inMessage = true;
                    text.Clear();
                }
                else if (line == MessageEnd && inMessage)
                {
                    inMessage = false;
                    if (JsonReader.ParseDocument(text.ToString()) is JSONObject.Dictionary message)
                        OnMessage(message);
                }
                else if (inMessage)
                    text.AppendLine(line);
            }
        }
        catch (Exception ex)
        {
            _ConnectionError = ex;
        }

        // Wakes a request that waits for a reply which will not come.
        lock (_Replies)
            _Closed = true;
        _ReplySignal.Release();
    }

    void OnMessage(JSONObject.Dictionary message)
    {
        switch (message.TryGetString("type"))
        {
            case "progress":
                int min = message.TryGetInt32("progressMinimum") ?? 0;
                RaiseStatus(new StatusEventArgs(message.TryGetString("progressMessage"), (message.TryGetInt32("progressCurrent") ?? 0) - min, (message.TryGetInt32("progressMaximum") ?? 0) - min, false));
                return;
            case "message":
                ReportMessage(message.TryGetString("message"), false);
                return;
            case "signal":
                // "dirty" and "fileChange": a CMake file changed, so the model is out of date.
                string name = message.TryGetString("name");
                if ((name == "dirty" || name == "fileChange") && !DisableAutomaticReload && !_QueryRunning && _Connected && !_Disposed)
                    BeginQuery(null, false, null);
                return;
        }

        lock (_Replies)
            _Replies.Enqueue(message);
        _ReplySignal.Release();
    }

    void OnServerOutput(string line, bool isError, ZalmeZa.Commands.CommandLineAction action)
    {
        lock (_ServerOutput)
            _ServerOutput.Add(line);
        ReportMessage(line, isError, action);
    }

    void OnConnectionFailed(Exception ex)
    {
        lock (_Replies)
        {
            _ConnectionError = ex;
            _Closed = true;
        }
        _ReplySignal.Release();
        if (!_Disposed)
            ErrorOccurred?.Invoke(this, new ErrorEventArgs(ex));
    }

    void RaiseStatus(StatusEventArgs args)
    {
        try
        {
            StatusChanged?.Invoke(this, args);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Exceptions from output subscribers are swallowed so a faulty handler cannot abort a run.
    /// </summary>
    void ReportMessage(string message, bool isError, ZalmeZa.Commands.CommandLineAction action = null)
    {
        if (message == null)
            return;
        try
        {
            OutputReceived?.Invoke(message, isError, action);
        }
        catch
        {
        }
    }

    public void Dispose()
    {
        _Disposed = true;
        _DisposedEvent.Set();
        _Connection.Dispose();
    }
}

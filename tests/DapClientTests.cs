/*
 * Runs the debug adapter protocol client against an adapter that the test plays itself over a
 * loopback TCP pair. The constructor connects both ends; each test scripts the adapter's side on
 * its own thread, while the client calls run on the test thread. Both ends frame JSON messages
 * through the header-based transport. A failure on the adapter thread is stored and rethrown by
 * JoinAdapter, so assertions made inside a script still fail the test.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>
/// The debug adapter protocol client (part 004's DebugSession2) against an adapter played by the
/// test over a loopback connection.
/// </summary>
public class DapClientTests : IDisposable
{
    /// <summary>
    /// Port 0 lets the system choose a free port, which is read back from LocalEndpoint after
    /// Start.
    /// </summary>
    readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
    readonly Socket clientSide = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
    readonly HeaderBasedMessageTransport adapter;
    readonly DebugSession2 session;

    public DapClientTests()
    {
        listener.Start();
        // Connect completes against the listener's backlog, so the AcceptSocket call that follows
        // returns the server end without needing a second thread.
        clientSide.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        // Each stream owns its socket, so disposing a side closes the connection.
        adapter = new HeaderBasedMessageTransport(new NetworkStream(listener.AcceptSocket(), true), null);
        session = new DebugSession2(new HeaderBasedMessageTransport(new NetworkStream(clientSide, true), null), false);
    }

    public void Dispose()
    {
        session.Dispose();
        adapter.Dispose();
        listener.Stop();
    }

    JObject NextRequest(string command)
    {
        var request = adapter.ReadMessage();
        Assert.Equal("request", (string)request["type"]);
        Assert.Equal(command, (string)request["command"]);
        return request;
    }

    /// <summary>
    /// request_seq echoes the request's seq; under the protocol, that is how the client pairs a
    /// response with its waiting request.
    /// </summary>
    void Respond(JObject request, bool success, JObject body = null, string message = null)
    {
        adapter.WriteMessage(new JObject
        {
            ["seq"] = 100 + (int)request["seq"], ["type"] = "response", ["request_seq"] = request["seq"],
            ["command"] = request["command"], ["success"] = success, ["message"] = message, ["body"] = body,
        });
    }

    Thread adapterThread;
    Exception adapterFailure;

    /// <summary>
    /// Exceptions are caught into adapterFailure because an unhandled exception on a thread would
    /// end the process instead of failing the test.
    /// </summary>
    void StartAdapter(Action script)
    {
        adapterThread = new Thread(() => { try { script(); } catch (Exception ex) { adapterFailure = ex; } });
        adapterThread.Start();
    }

    void JoinAdapter()
    {
        // The five-second bound stops a script from hanging the test while it waits for a request
        // the client never sends.
        Assert.True(adapterThread.Join(5000));
        if (adapterFailure != null)
            throw adapterFailure;
    }

    void SendEvent(string name, JObject body) => adapter.WriteMessage(new JObject { ["seq"] = 1, ["type"] = "event", ["event"] = name, ["body"] = body });

    [Fact]
    public void InitializesStopsAtBreakpointAndReadsTheTopFrame()
    {
        var events = new BlockingCollection<dap_Event>();
        // The blocking collection lets the test wait up to five seconds for each event, taking
        // them in the order they arrived.
        session.OnEvent += events.Add;
        StartAdapter(() =>
        {
            var init = NextRequest("initialize");
            Assert.Equal("cmake", (string)init["arguments"]["adapterID"]);
            Assert.Equal("path", (string)init["arguments"]["pathFormat"]);
            Respond(init, true, new JObject());
            SendEvent("initialized", null);
            SendEvent("stopped", new JObject { ["reason"] = "breakpoint", ["threadId"] = 3, ["hitBreakpointIds"] = new JArray(7) });

            var stack = NextRequest("stackTrace");
            Assert.Equal(3, (int)stack["arguments"]["threadId"]);
            Assert.Equal(1, (int)stack["arguments"]["levels"]);
            Respond(stack, true, JObject.Parse("{stackFrames:[{id:1000,name:'main',line:12,source:{path:'/src/CMakeLists.txt'}}]}"));
        });

        // The adapter asserts that pathFormat is "path", the value given here as WorkingDirectory,
        // so the client sends that field as pathFormat.
        session.InitializeSessionAndReturnProjectPath(new DapRequestArguments.ConfigurationArguments { AdapterId = "cmake", ClientName = "VisualGDB", Locale = "VisualGDB", WorkingDirectory = "path" }, true);
        Assert.True(events.TryTake(out var first, 5000));
        Assert.Equal("initialized", first.@event);
        Assert.True(events.TryTake(out var second, 5000));
        var stopped = Assert.IsType<dap_Event.dap_OnStopped>(second);
        Assert.Equal("breakpoint", stopped.reason);
        Assert.Equal(3, stopped.ThreadID);
        // hitBreakpointIds [7] comes back as 7.
        Assert.Equal(7, stopped.TryGetWatchpointIDOrNegativeOne());

        Assert.Equal(1000, DebuggerExtensions.GetFrameLine(session, 3));
        JoinAdapter();
    }

    [Fact]
    public void AFailedResponseThrowsUnlessErrorsAreIgnoredAndAClosedConnectionFailsTheWaitingRequest()
    {
        StartAdapter(() =>
        {
            Respond(NextRequest("evaluate"), false, null, "no symbol \"x\" in current context");
            var terminate = NextRequest("terminate");
            Respond(terminate, false, null, "not supported");
            NextRequest("threads");
            adapter.Dispose();
        });

        // The failed evaluate response becomes an exception that carries the adapter's message.
        var ex = Assert.Throws<Exception>(() => DebuggerExtensions.Evaluate(session, "x", 1000));
        Assert.Contains("no symbol \"x\"", ex.Message);
        // This sends terminate, which the adapter also fails, yet with these arguments the failure
        // is not thrown.
        DebuggerExtensions.Resume(session, true, true);
        // The adapter reads threads, never replies, and closes its end, so the waiting request
        // fails with an exception rather than blocking.
        Assert.Throws<Exception>(() => session.QueryThreads());
        JoinAdapter();
    }

    [Fact]
    public void ContentLengthCountsUtf8BytesOfBackToBackMessages()
    {
        var stream = new MemoryStream();
        var writer = new HeaderBasedMessageTransport(stream, null);
        writer.WriteMessage(new JObject { ["text"] = "Grüße" });
        writer.WriteMessage(new JObject { ["text"] = "second" });
        string raw = Encoding.UTF8.GetString(stream.ToArray());
        // Grüße is 5 characters but 7 UTF-8 bytes, since ü and ß take two bytes each, so the body
        // {"text":"Grüße"} is 16 characters and 18 bytes. The header counts bytes, and the next
        // header follows the body with no separator.
        Assert.StartsWith("Content-Length: 18\r\n\r\n{\"text\":\"Grüße\"}Content-Length:", raw);

        var reader = new HeaderBasedMessageTransport(new MemoryStream(stream.ToArray()), null);
        Assert.Equal("Grüße", (string)reader.ReadMessage()["text"]);
        Assert.Equal("second", (string)reader.ReadMessage()["text"]);
        // At the end of the stream, ReadMessage returns null instead of throwing.
        Assert.Null(reader.ReadMessage());
    }
}

/*
 * Drives CMakeDebugSession end to end over a real TCP socket: the test listens on a free port,
 * plays the server on a separate thread for each exchange, and checks what the session sends and
 * how it reports stops, breakpoints and variables. Each packet is a 4-byte type, a 4-byte payload
 * length and a payload serialized by RawBlockWriter. Every test starts with Accept's handshake and
 * an initial stop, then joins each server thread with a 5-second limit. The listener, temp
 * directory and replaced AppHost.ActionRunner are set up per test in the constructor and undone in
 * Dispose.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using VisualGDB;
using VisualGDB.Backend.CMakeDebugger;
using VisualGDBExtensibility;
using VisualGDBExtensibility.PersistentBreakpoints;
using Xunit;

/// <summary>
/// The CMake script debugger's session (part 004's CMakeDebugSession over HldpDebugSession)
/// against a CMake debug server played by the test over a loopback connection.
/// </summary>
[Collection("AppHost")]
public class CMakeDebugSessionTests : IDisposable
{
    /// <summary>
    /// Port 0 lets the system choose a free port; the tests read it back from LocalEndpoint.
    /// </summary>
    readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
    readonly string dir = Path.Combine(Path.GetTempPath(), "cmakedbg-" + Path.GetRandomFileName());
    /// <summary>
    /// Saved before the constructor replaces the static runner so Dispose can restore it; the
    /// AppHost collection keeps tests that share this static from running in parallel.
    /// </summary>
    readonly ProjectWizardComponent previousRunner = AppHost.ActionRunner;
    /// <summary>
    /// Handed to the ConsoleActionRunner, so a test can change CMake options such as
    /// InitialBreakForCMakeSessions, which alter how the first stop is reported.
    /// </summary>
    readonly VisualGDBSettings settings = new VisualGDBSettings();
    /// <summary>
    /// Server end of the connection; null until Accept runs, hence the null-conditional dispose.
    /// </summary>
    NetworkStream peer;

    public CMakeDebugSessionTests()
    {
        listener.Start();
        Directory.CreateDirectory(dir);
        AppHost.ActionRunner = new AppHost.ConsoleActionRunner(null, settings);
    }

    public void Dispose()
    {
        AppHost.ActionRunner = previousRunner;
        peer?.Dispose();
        listener.Stop();
        Directory.Delete(dir, true);
    }

    // The server's packets, field for field as the session reads them.
    class HandshakeReply { public int Version; public string PathSeparator; }
    class StopReply { public HLDP.TargetStopReason StopReason; public int BreakpointID; public string StopReasonText; public Frame[] CallStack; }
    struct Frame { public int Level; public string FunctionName; public string ArgumentsHint; public string FilePath; public int Line; }
    class BreakpointIdPacket { public int ID; }
    class CreateBreakpointRequest { public string File; public int Line; }
    struct ExpressionChild { public int EvaluationID; public string Name; public string Type; public string Value; public int Flags; public int ChildCount; }
    class CreateExpressionRequest { public int FrameLevel; public string Expression; }
    class CreateExpressionReply { public ExpressionChild Expression; }
    class ExpressionChildrenReply { public ExpressionChild[] Children; }
    class SetExpressionValueRequest { public int EvaluationID; public string Value; }
    class ErrorReply { public string Message; }

    /// <summary>
    /// Writes a default project file into the temp directory; breakpoints given to a session on it
    /// come back when the same file is opened again.
    /// </summary>
    string SaveProject()
    {
        string file = Path.Combine(dir, "scripts.vgdbsettings");
        new VisualGDBProjectSettings2().SaveAsOrThrow(file, true);
        return file;
    }

    /// <summary>
    /// Loads the saved file into a launch context with default launch options and mode.
    /// </summary>
    static DebugLaunchContext Open(string file) => new DebugLaunchContext(VisualGDBProjectSettings2.Load(new ProjectSettingsFileInfo(file)), null, new GDBSessionLaunchOptions(null), null, LaunchMode.Default, PathSegments.ContextKind.Default);

    /// <summary>
    /// NetworkStream.Read may return fewer bytes than asked, so this loops until count bytes
    /// arrive; a return of 0 means the session closed, and the ReadTimeout set in Accept stops a
    /// silent session from blocking forever.
    /// </summary>
    byte[] Read(int count)
    {
        var buffer = new byte[count];
        for (int done = 0; done < count;)
        {
            int n = peer.Read(buffer, done, count - done);
            Assert.True(n > 0, "the session closed the connection");
            done += n;
        }
        return buffer;
    }

    /// <summary>
    /// A packet without a payload goes out with length 0 and no body, as scTargetRunning does.
    /// </summary>
    void Send(HLDP.PacketType type, object payload = null)
    {
        byte[] data = payload == null ? new byte[0] : RawBlockWriter.Serialize(payload);
        peer.Write(BitConverter.GetBytes((int)type), 0, 4);
        peer.Write(BitConverter.GetBytes(data.Length), 0, 4);
        peer.Write(data, 0, data.Length);
    }

    /// <summary>
    /// Fails on a different packet type, then reads exactly the announced payload length for the
    /// caller to deserialize.
    /// </summary>
    byte[] Expect(HLDP.PacketType type)
    {
        var header = Read(8);
        Assert.Equal(type, (HLDP.PacketType)BitConverter.ToInt32(header, 0));
        return Read(BitConverter.ToInt32(header, 4));
    }

    /// <summary>
    /// Server side of the connect sequence: the banner with a NUL terminator, then a handshake with
    /// the protocol version and the separator the session uses in child names, then the session's
    /// own handshake.
    /// </summary>
    void Accept(string pathSeparator = ".")
    {
        peer = new NetworkStream(listener.AcceptSocket(), true);
        peer.ReadTimeout = 5000;
        var banner = Encoding.UTF8.GetBytes(HLDP.Banner + "\0");
        peer.Write(banner, 0, banner.Length);
        Send(HLDP.PacketType.scHandshake, new HandshakeReply { Version = HLDP.ProtocolVersion, PathSeparator = pathSeparator });
        Expect(HLDP.PacketType.csHandshake);
    }

    /// <summary>
    /// A one-frame stack at the given line with an empty function name, which the session shows as
    /// "(root scope)".
    /// </summary>
    static StopReply StopAt(HLDP.TargetStopReason reason, int breakpoint, int line) => new StopReply
    {
        StopReason = reason,
        BreakpointID = breakpoint,
        CallStack = new[] { new Frame { Level = 0, FunctionName = "", FilePath = "/src/CMakeLists.txt", Line = line } },
    };

    [Fact]
    public void StopsOnItsBreakpointAndKeepsTheBreakpointsInTheUserPreferences()
    {
        // Set through the shared settings instance before the session is created.
        settings.CMake.InitialBreakForCMakeSessions = true;
        string project = SaveProject();
        var stops = new BlockingCollection<SessionStoppedEventArgs>();
        // The session connects as client to the test's listener on its chosen port.
        var session = new CMakeDebugSession(Open(project), "127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, null);
        session.Stopped += (s, e) => stops.Add(e);
        // The provider's breakpoints are what the reopened project yields at the end of this test.
        session.BreakpointsProvider += () => new[] { new CMakeBreakpoint { File = "/src/CMakeLists.txt", Line = 7 } };

        var server = new Thread(() =>
        {
            Accept();
            Send(HLDP.PacketType.scTargetStopped, StopAt(HLDP.TargetStopReason.InitialBreakIn, 0, 1));
        });
        server.Start();
        // The stop arrives on another thread through Stopped, hence the BlockingCollection read
        // with a timeout.
        session.Start();
        Assert.True(server.Join(5000));

        // With the "initial break" setting on and no initial command, the first stop is an
        // ordinary break, not the program's entry.
        Assert.True(stops.TryTake(out var first, 5000));
        Assert.IsType<StopReason.Break>(first.Reason);
        Assert.Equal(DebugState.Stopped, session.State);
        var frame = ((IDebugSession)session.SelectThread(1)).GetStackFrames(PermissionFlags2.None, 0, 10, default(CommandOptions2)).Single();
        Assert.Equal("(root scope)", frame.FunctionName);
        Assert.Equal(1, frame.FileAndLine.OneBasedLine);

        server = new Thread(() =>
        {
            var request = RawBlockReader.Deserialize<CreateBreakpointRequest>(Expect(HLDP.PacketType.csCreateBreakpoint));
            Assert.Equal("/src/CMakeLists.txt", request.File);
            Assert.Equal(7, request.Line);
            Send(HLDP.PacketType.scBreakpointCreated, new BreakpointIdPacket { ID = 42 });
        });
        server.Start();
        // The session sends the file and line, and the reply's ID 42 is how later stop packets
        // name this breakpoint.
        var breakpoint = session.CreateBreakpoint(new BreakpointTarget.SourceLocationTarget(new RawSourceLocation(new RawSourceFilePath("/src/CMakeLists.txt"), 7), null));
        Assert.True(server.Join(5000));
        // This tag, set after creation, is what the breakpoint hit reports back.
        breakpoint.Tag = "line 7";

        server = new Thread(() =>
        {
            Expect(HLDP.PacketType.csContinue);
            Send(HLDP.PacketType.scTargetRunning);
            Send(HLDP.PacketType.scTargetStopped, StopAt(HLDP.TargetStopReason.Breakpoint, 42, 7));
        });
        server.Start();
        session.Continue();
        Assert.True(server.Join(5000));

        // The stop names the breakpoint by its server ID; the session hands back its tag.
        Assert.True(stops.TryTake(out var hit, 5000));
        Assert.Equal("line 7", Assert.IsType<StopReason.BreakpointHit>(hit.Reason).Breakpoint);

        // After disposal, a fresh session on the reopened file, with port 0 and never started,
        // loads the breakpoint the provider returned.
        session.Dispose();
        using (var reopened = Open(project))
            Assert.Equal(new[] { new CMakeBreakpoint { File = "/src/CMakeLists.txt", Line = 7 } }, new CMakeDebugSession(reopened, "127.0.0.1", 0, null).LoadBreakpoints());
    }

    [Fact]
    public void AFileLineBreakpointIsSetOnItsFileAndLine()
    {
        var stops = new BlockingCollection<SessionStoppedEventArgs>();
        var session = new CMakeDebugSession(Open(SaveProject()), "127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, null);
        session.Stopped += (s, e) => stops.Add(e);
        var server = new Thread(() =>
        {
            Accept();
            Send(HLDP.PacketType.scTargetStopped, StopAt(HLDP.TargetStopReason.InitialBreakIn, 0, 1));
        });
        server.Start();
        session.Start();
        Assert.True(server.Join(5000));
        Assert.True(stops.TryTake(out _, 5000));

        // Filled in by the server thread and read only after Join, which orders those writes
        // before the reads.
        var type = default(HLDP.PacketType);
        byte[] payload = null;
        server = new Thread(() =>
        {
            var header = Read(8);
            type = (HLDP.PacketType)BitConverter.ToInt32(header, 0);
            payload = Read(BitConverter.ToInt32(header, 4));
            Send(HLDP.PacketType.scBreakpointCreated, new BreakpointIdPacket { ID = 3 });
        });
        server.Start();
        // A plain file-and-line target must produce the same create request as the source-location
        // target of the first test.
        session.CreateBreakpoint(new BreakpointTarget.FileLineTarget("/src/CMakeLists.txt", 7, true));
        Assert.True(server.Join(5000));
        Assert.Equal(HLDP.PacketType.csCreateBreakpoint, type);
        var request = RawBlockReader.Deserialize<CreateBreakpointRequest>(payload);
        Assert.Equal("/src/CMakeLists.txt", request.File);
        Assert.Equal(7, request.Line);
        session.Dispose();
    }

    [Fact]
    public void ExpandsAVariableUnderTheServersPathSeparatorAndReportsTheServersRefusal()
    {
        var stops = new BlockingCollection<SessionStoppedEventArgs>();
        var session = new CMakeDebugSession(Open(SaveProject()), "127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, null);
        session.Stopped += (s, e) => stops.Add(e);
        var server = new Thread(() =>
        {
            // The server announces "::" as its path separator.
            Accept("::");
            Send(HLDP.PacketType.scTargetStopped, StopAt(HLDP.TargetStopReason.InitialBreakIn, 0, 4));
        });
        server.Start();
        session.Start();
        Assert.True(server.Join(5000));
        // The setting is off: the first stop is the entry.
        Assert.True(stops.TryTake(out var first, 5000));
        Assert.IsType<StopReason.EntryPoint>(first.Reason);

        // The frame from the initial stop scopes the expression created below.
        var frame = session.SelectThread(1).GetStackFrames(PermissionFlags2.None, 0, 1, default(CommandOptions2))[0];
        server = new Thread(() =>
        {
            var request = RawBlockReader.Deserialize<CreateExpressionRequest>(Expect(HLDP.PacketType.csCreateExpression));
            Assert.Equal("SOURCES", request.Expression);
            // Evaluation ID 5 names SOURCES in the later child query; its empty value and
            // ChildCount of 2 are what the asserts below see.
            Send(HLDP.PacketType.scExpressionCreated, new CreateExpressionReply { Expression = new ExpressionChild { EvaluationID = 5, Name = "SOURCES", Type = "list", Value = "", ChildCount = 2 } });
            // The child query carries that evaluation ID in the same one-int shape as the
            // breakpoint ID packet.
            Assert.Equal(5, RawBlockReader.Deserialize<BreakpointIdPacket>(Expect(HLDP.PacketType.csQueryExpressionChildren)).ID);
            Send(HLDP.PacketType.scExpressionChildrenQueried, new ExpressionChildrenReply { Children = new[] { new ExpressionChild { EvaluationID = 6, Name = "0", Value = "main.c" }, new ExpressionChild { EvaluationID = 7, Name = "1", Value = "util.c" } } });
            var set = RawBlockReader.Deserialize<SetExpressionValueRequest>(Expect(HLDP.PacketType.csSetExpressionValue));
            Assert.Equal(7, set.EvaluationID);
            Assert.Equal("other.c", set.Value);
            // The set request is refused, and the refusal's Message becomes TrySetValue's error
            // text.
            Send(HLDP.PacketType.scError, new ErrorReply { Message = "SOURCES is read-only here" });
        });
        server.Start();
        var list = ((VisualGDBExpressions.FrameEvaluator)session.CreateFrameEvaluator(frame)).CreateExpressionWithContext("SOURCES", 10, null, null);
        // An empty value shows as one space; the children's names follow the server's separator.
        Assert.Equal(" ", list.Value.ToString());
        Assert.Equal(2, list.Children.QueryChildrenCount(out _));
        // Up to five children from index 1 leaves only the second of two, named "1", whose full
        // name joins parent and child with the server's separator: SOURCES::1.
        var second = list.Children.QueryChildren(1, 5).Children.Single();
        Assert.Equal("SOURCES::1", second.FullNameForEvaluator);
        Assert.Equal("util.c", second.Value.ToString());
        Assert.False(second.TrySetValue("other.c", out var error));
        Assert.Equal("SOURCES is read-only here", error);
        // Joined only now, since the server thread serves the whole exchange through to the error
        // reply.
        Assert.True(server.Join(5000));
        session.Dispose();
    }

    [Fact]
    public void ListsAVariablesChildrenWhenTheyAreAskedForBeforeTheirCount()
    {
        var stops = new BlockingCollection<SessionStoppedEventArgs>();
        var session = new CMakeDebugSession(Open(SaveProject()), "127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, null);
        session.Stopped += (s, e) => stops.Add(e);
        var server = new Thread(() =>
        {
            Accept();
            Send(HLDP.PacketType.scTargetStopped, StopAt(HLDP.TargetStopReason.InitialBreakIn, 0, 4));
        });
        server.Start();
        session.Start();
        Assert.True(server.Join(5000));
        Assert.True(stops.TryTake(out _, 5000));

        var frame = session.SelectThread(1).GetStackFrames(PermissionFlags2.None, 0, 1, default(CommandOptions2))[0];
        server = new Thread(() =>
        {
            Expect(HLDP.PacketType.csCreateExpression);
            // A single child this time, so the index-0 query below must return it.
            Send(HLDP.PacketType.scExpressionCreated, new CreateExpressionReply { Expression = new ExpressionChild { EvaluationID = 5, Name = "SOURCES", Type = "list", Value = "", ChildCount = 1 } });
            Expect(HLDP.PacketType.csQueryExpressionChildren);
            Send(HLDP.PacketType.scExpressionChildrenQueried, new ExpressionChildrenReply { Children = new[] { new ExpressionChild { EvaluationID = 6, Name = "0", Value = "main.c" } } });
        });
        server.Start();
        var list = ((VisualGDBExpressions.FrameEvaluator)session.CreateFrameEvaluator(frame)).CreateExpressionWithContext("SOURCES", 10, null, null);
        // Children are asked for with no count query first, and the session still fetches them:
        // index 0 gives main.c.
        Assert.Equal("main.c", list.Children.QueryChildren(0, 5).Children.Single().Value.ToString());
        Assert.True(server.Join(5000));
        session.Dispose();
    }
}

using System;
using System.Diagnostics;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;
using Xunit;

/// <summary>
/// The C/C++ engine host (part 003) started and reached the way the language service (part 005,
/// ClangIntelliSenseService.CreateEngineHost) does it: a client-only IPC channel, the host program
/// beside the core library, and an EngineConnection over a RemotingTransport.
/// </summary>
public class CppEngineHostTests
{
    static EngineConnection<CppEngineProxy> Connect(EngineTransport.RemotingTransport transport, Action<Process> started = null)
    {
        if (ChannelServices.GetChannel("ipc") == null)
            ChannelServices.RegisterChannel(new IpcChannel(), false);
        return new EngineConnection<CppEngineProxy>(transport, () =>
        {
            var process = CppEngineProxy.StartHostProcess("CppEngineHost.exe", out string channelUri);
            started?.Invoke(process);
            return transport.Connect<CppEngineProxy>(process, channelUri);
        }, false);
    }

    [Fact]
    public void HostServesTheEngineOverIpc()
    {
        using (var transport = new EngineTransport.RemotingTransport())
        {
            Process host = null;
            var connection = Connect(transport, p => host = p);
            Assert.Null(connection.Invoke(e => e.GetEngineInfo(), ToggleState.On));

            var info = connection.Invoke(e => e.GetEngineInfo(), ToggleState.Off);
            Assert.Equal(host.Id, info.ProcessId);
            Assert.NotEqual(Process.GetCurrentProcess().Id, info.ProcessId);
            var formatter = connection.Invoke(e => e.CreateTextBuffer(), ToggleState.Off);
            formatter.SetText("BasedOnStyle: LLVM");

            int id = host.Id;
            connection.Close();
            Assert.True(Ends(id));
        }
    }

    [Fact]
    public void HostEndsWhenItsParentEnds()
    {
        using (var transport = new EngineTransport.RemotingTransport())
        {
            Process parent = null;
            Connect(transport, p => parent = p).Invoke(e => e.GetEngineInfo(), ToggleState.Off);

            // A second host whose parent is the first one, with the command line the parent gives.
            string port = "CppEngineHostTest_" + Guid.NewGuid().ToString("N");
            var child = Process.Start(new ProcessStartInfo(parent.StartInfo.FileName, $"{port} {CppEngineProxy.ObjectUri} {parent.Id}") { UseShellExecute = false });
            var engine = transport.Connect<CppEngineProxy>(child, $"ipc://{port}/{CppEngineProxy.ObjectUri}");
            Assert.Equal(child.Id, engine.GetEngineInfo().ProcessId);

            parent.Kill();
            Assert.True(child.WaitForExit(10000));
        }
    }

    [Fact]
    public void LostHostIsStartedAgainOffTheMainThread()
    {
        using (var transport = new EngineTransport.RemotingTransport())
        {
            var mainThread = Thread.CurrentThread;
            transport.ThreadCheck += t => t == mainThread;
            bool? reconnecting = null;
            transport.ConnectionLost += (ex, again) => reconnecting = again;
            Process host = null;
            var connection = Connect(transport, p => host = p);
            int first = connection.Invoke(e => e.GetEngineInfo(), ToggleState.Off).ProcessId;

            host.Kill();
            host.WaitForExit();
            int second = 0;
            var worker = new Thread(() => second = connection.Invoke(e => e.GetEngineInfo(), ToggleState.Off).ProcessId);
            worker.Start();
            worker.Join();
            Assert.True(reconnecting);
            Assert.NotEqual(first, second);
            Assert.Equal(host.Id, second);

            // On the main thread the loss is reported and the call fails instead of waiting.
            host.Kill();
            host.WaitForExit();
            Assert.ThrowsAny<Exception>(() => connection.Invoke(e => e.GetEngineInfo(), ToggleState.Off));
            Assert.False(reconnecting);
            connection.Close();
        }
    }

    /// <summary>
    /// The IDE's part: the package makes the C/C++ language service in its default, out-of-process
    /// mode (016 CppLanguageServiceObject hands the flag to its engine service); the first
    /// project's session starts the host beside the core, and the service's end ends it.
    /// </summary>
    [Fact]
    public void LanguageServiceOutOfProcessRunsTheEngineInTheHost()
    {
        var service = new PathUtilities2(null, null, null, null, true);
        service.GetContext(true);
        var info = service.Engine.Invoke(e => e.GetEngineInfo(), ToggleState.On);
        Assert.NotEqual(Process.GetCurrentProcess().Id, info.ProcessId);
        Assert.Contains("CppEngineHost64.exe", System.IO.File.ReadAllText($"/proc/{info.ProcessId}/cmdline"));

        service.Dispose();
        Assert.True(Ends(info.ProcessId));
    }

    static bool Ends(int processId)
    {
        for (int i = 0; i < 100; i++)
        {
            try
            {
                using (var process = Process.GetProcessById(processId))
                    if (process.HasExited)
                        return true;
            }
            catch (ArgumentException)
            {
                return true;
            }
            Thread.Sleep(100);
        }
        return false;
    }
}

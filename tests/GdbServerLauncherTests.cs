using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using Xunit;

/// <summary>
/// The gdbserver launcher that the Android NDK project copies into the app (gdbserver_launcher.c
/// beside the core), built into a host program: its launch report is the one the launcher client
/// waits for, and the client's control block makes it start the server attached to the program,
/// whose output comes back over the control connection (GdbServerConnection).
/// </summary>
public class GdbServerLauncherTests
{
    [Fact]
    public void LauncherReportsItsControlPortAndStartsTheServerSentInTheControlBlock()
    {
        string dir = Path.Combine(Path.GetTempPath(), "launcher-" + Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "main.c"), "#include <unistd.h>\nint main(void) { sleep(20); return 0; }\n");
        string server = Path.Combine(dir, "server.sh");
        File.WriteAllText(server, "#!/bin/sh\necho \"$@\"\n");
        Process.Start("chmod", "+x " + server).WaitForExit();
        string launcher = Path.Combine(AppHost.InstallDirectory, "gdbserver_launcher.c");
        var gcc = Process.Start(new ProcessStartInfo("gcc", "-DLAUNCH_GDBSERVER_FROM_APP -pthread -o app \"" + launcher + "\" main.c") { WorkingDirectory = dir, UseShellExecute = false });
        gcc.WaitForExit();
        Assert.Equal(0, gcc.ExitCode);

        var app = Process.Start(new ProcessStartInfo(Path.Combine(dir, "app")) { UseShellExecute = false, RedirectStandardError = true });
        try
        {
            var match = VisualGDB.Backend.RegularExpressionCollection.Instance.Android.GDBServerLaunchedManually2.Match(app.StandardError.ReadLine());
            Assert.True(match.Success);
            Assert.Equal(app.Id, int.Parse(match.Groups[1].Value));
            Assert.Equal(2, int.Parse(match.Groups[3].Value));

            var client = new AndroidLauncher.GdbServerLauncherClient(app.Id, 0, "marker", server, 5039, null, 0);
            var block = (byte[])typeof(AndroidLauncher.GdbServerLauncherClient).GetField("controlBlock", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(client);
            var tcp = new TcpClient("127.0.0.1", int.Parse(match.Groups[2].Value));
            tcp.GetStream().Write(BitConverter.GetBytes(block.Length), 0, 4);
            tcp.GetStream().Write(block, 0, block.Length);
            var connection = new GdbServerConnection(tcp);
            Assert.True(connection.Event.WaitOne(10000));
            Assert.Contains("localhost:5039 --attach " + app.Id, connection.AllText);
        }
        finally
        {
            app.Kill();
            Directory.Delete(dir, true);
        }
    }
}

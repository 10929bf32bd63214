/*
 * Drives the device terminal controller against a loopback TCP listener that stands in for the
 * device, with a shared X display fixture for the terminal control. The test applies TCP settings
 * and waits for the connection. It then sends a text line and a hex line, reads what arrives at
 * the device, and checks the state after the device closes the socket.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using VisualTTY.DeviceTerminal;
using Xunit;

public class DeviceTerminalControllerTests : IClassFixture<XDisplayFixture>
{
    readonly XDisplayFixture _Display;

    public DeviceTerminalControllerTests(XDisplayFixture display)
    {
        _Display = display;
    }

    // The terminal reports its state on the thread of its control, as the window's thread would.
    static void WaitFor(Func<bool> condition)
    {
        // Polls for about five seconds (200 tries, 25 ms apart) and pumps pending window messages
        // each time. It returns without failing, so callers assert the state afterwards.
        for (int i = 0; i < 200 && !condition(); i++)
        {
            System.Windows.Forms.Application.DoEvents();
            Thread.Sleep(25);
        }
    }

    /// <summary>
    /// Reads bytes up to a newline or the end of the stream, one char per byte. The newline itself
    /// is dropped.
    /// </summary>
    static string ReadLine(NetworkStream stream)
    {
        var text = new StringBuilder();
        int b;
        while ((b = stream.ReadByte()) >= 0 && b != '\n')
            text.Append((char)b);
        return text.ToString();
    }

    [Fact]
    public void TerminalConnectsToItsEndpointSendsTheInputLineAndMarksTheDisconnect()
    {
        Assert.True(_Display.Available, "an X display (Xvfb) is needed for the terminal control");
        // Port 0 lets the system pick a free port, which is read back from LocalEndpoint below.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var controller = new DeviceTerminalController();
            var settings = new DeviceTerminalSettings
            {
                Connection = new DeviceTerminalSettings.ConnectionSettings.Tcp { Host = "localhost", Port = ((IPEndPoint)listener.LocalEndpoint).Port },
                LineEnding = DeviceTerminalSettings.LineEndingType.CRLF,
            };
            controller.ApplySettings(settings);

            // Blocks until the controller connects after ApplySettings.
            using (var device = listener.AcceptTcpClient())
            {
                WaitFor(() => controller.ConnectionState == ConnectionStateEnum.Connected);
                Assert.Equal(ConnectionStateEnum.Connected, controller.ConnectionState);
                Assert.NotEqual(0, settings.LastConnectionTime);

                controller.HexInput = "reset";
                controller.SendHexInput();
                // With CRLF endings, reset arrives followed by \r and \n, and ReadLine drops the
                // \n.
                Assert.Equal("reset\r", ReadLine(device.GetStream()));
                Assert.Equal("", controller.HexInput);

                // In hex mode the line is taken as bytes, and other characters cannot be typed.
                settings.DisplayMode = DeviceTerminalSettings.CharacterDisplayMode.HEX;
                Assert.True(controller.ShouldIgnoreHexCharacter('x'));
                controller.HexInput = "41 42 0a";
                controller.SendHexInput();
                // Hex 41 42 0a is the bytes A, B and a newline, so the line read is AB.
                Assert.Equal("AB", ReadLine(device.GetStream()));
            }

            // The device closed the connection; without automatic reconnection the terminal stays
            // disconnected.
            WaitFor(() => controller.ConnectionState == ConnectionStateEnum.Disconnected);
            Assert.Equal(ConnectionStateEnum.Disconnected, controller.ConnectionState);
            // Disconnect is expected to return false when no connection is left.
            Assert.False(controller.Disconnect(null, null));
        }
        finally
        {
            listener.Stop();
        }
    }
}

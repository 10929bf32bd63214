/*
 * Tests the terminal's connection layer and endpoint list without a window. One test carries bytes
 * both ways between a TCP connection made by TerminalConnectionFactory and a loopback listener.
 * The others edit settings through TerminalEndpointList, where changes stay pending until an edit
 * ends or the settings are committed, and only then reach the underlying settings objects.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using VisualTTY.DeviceTerminal;
using Xunit;

public class DeviceTerminalTests
{
    [Fact]
    public void TcpEndpointConnectsAndCarriesBytesBothWays()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var settings = new DeviceTerminalSettings.ConnectionSettings.Tcp { Host = "localhost", Port = ((IPEndPoint)listener.LocalEndpoint).Port };
            using (var session = TerminalConnectionFactory.Create(settings).CreateConnection())
            {
                // The accept starts before Open so the listener is already waiting when the
                // session connects. Result then waits for the accepted client.
                var accepted = listener.AcceptTcpClientAsync();
                session.Open();
                using (var device = accepted.Result)
                {
                    var toDevice = Encoding.ASCII.GetBytes("help\r");
                    session.GetStream().Write(toDevice, 0, toDevice.Length);
                    var buf = new byte[toDevice.Length];
                    int got = 0;
                    // Read may return fewer bytes than asked for, so the loop keeps reading until
                    // all five bytes have arrived.
                    while (got < buf.Length)
                        got += device.GetStream().Read(buf, got, buf.Length - got);
                    Assert.Equal("help\r", Encoding.ASCII.GetString(buf));

                    device.GetStream().Write(new byte[] { 0x42 }, 0, 1);
                    Assert.Equal(0x42, session.GetStream().ReadByte());
                }
                // The display name joins host and port, here localhost and the port the system
                // chose for the listener.
                Assert.Equal("localhost:" + settings.Port, session.GetDisplayName(true));
            }
        }
        finally
        {
            listener.Stop();
        }
    }

    [Fact]
    public void SerialSettingsEditedInTheEndpointListReachTheTerminalSettings()
    {
        var serial = new DeviceTerminalSettings.ConnectionSettings.Serial { ComPortName = "COM9" };
        var list = new TerminalEndpointList(new DeviceTerminalSettings { Connection = serial }, null, "COM9", null);
        int changes = 0;
        list.SettingsChanged += (s, e) => changes++;

        Assert.Equal("COM9", list.SelectedEndpoint.Name);
        var editor = (ISerialTerminalSettingsModel)list.EditableSettings.ConnectionSpecific;
        var editing = (IConnectionSettingsModel)editor;

        editing.IsEditing = true;
        // While IsEditing is true the change stays in the editor's copy. The serial settings keep
        // their data bits, expected to be 8, until the edit ends.
        editor.MutableSettings.DataBits = 7;
        Assert.Equal(8, serial.AdvancedSettings.DataBits);
        editing.IsEditing = false;
        Assert.Equal(7, serial.AdvancedSettings.DataBits);
        // Ending the edit copies the change into the serial settings and raises SettingsChanged
        // exactly once.
        Assert.Equal(1, changes);

        // Ending an edit that changed nothing saves nothing.
        editing.IsEditing = true;
        editing.IsEditing = false;
        Assert.Equal(1, changes);

        // A baud rate that does not parse as a number is not committed, so the rate stays at the
        // expected 115200. The numeric value after it is committed.
        editor.UncommittedBaudRate = "fast";
        editor.CommitBaudRate();
        Assert.Equal(115200, serial.AdvancedSettings.BaudRate);
        editor.UncommittedBaudRate = "57600";
        editor.CommitBaudRate();
        Assert.Equal(57600, serial.AdvancedSettings.BaudRate);
    }

    [Fact]
    public void TerminalOptionsApplyOnCommitAndARefusedEndpointIsNotSelected()
    {
        var settings = new DeviceTerminalSettings { Connection = new DeviceTerminalSettings.ConnectionSettings.Tcp { Host = "localhost", Port = 2000 } };
        var list = new TerminalEndpointList(settings, null, "device", null);
        var tcp = list.SelectedEndpoint;
        Assert.Equal("localhost:2000", tcp.Name);
        // The TCP endpoint is expected to have no connection-specific editor.
        Assert.Null(list.EditableSettings.ConnectionSpecific);

        // An edited option is only pending until the settings are committed.
        list.EditableSettings.ReconnectAutomatically = true;
        Assert.True(list.EditableSettings.ReconnectAutomatically);
        Assert.False(settings.ReconnectAutomatically);
        list.CommitSettings();
        Assert.True(settings.ReconnectAutomatically);
        Assert.False(list.EditableSettings.HasChanges);

        // A subscriber that throws keeps the previous endpoint selected.
        list.EndpointSelected += ep => { if (ep == null) throw new InvalidOperationException("no endpoint"); };
        // The handler throws for null. The setter is expected not to pass the exception on, and
        // the selection stays on the TCP endpoint.
        list.SelectedEndpoint = null;
        Assert.Same(tcp, list.SelectedEndpoint);
    }
}

/*
 * Checks how QemuVMSettings turn disk and network settings into QEMU command-line options, and
 * which host address a user-mode network reports. Each test builds the settings objects directly
 * and compares the strings they produce.
 */
using System.Collections.Generic;
using VisualGDB.Backend.Qemu;
using Xunit;

public class QemuSettingsTests
{
    [Fact]
    public void DiskAndUserModeNetworkBecomeQemuOptions()
    {
        var disk = new QemuVMSettings.VirtualDisk { ImageFile = @"C:\vm\debian.iso", ReadOnly = true, ExtraOptions = new QemuVMSettings.KeyValue[0] };
        // Backslashes in the image path come out as forward slashes, and ReadOnly adds readonly=on
        // before the format and interface options.
        Assert.Equal("-drive file=\"C:/vm/debian.iso\",readonly=on,format=raw,if=virtio", disk.ComputeCommandLineOption());

        var device = new QemuVMSettings.NetworkDevice
        {
            InterfaceName = QemuVMSettings.DefaultInterfaceName,
            Driver = "virtio-net-pci",
            Backend = new QemuVMSettings.NetworkBackend.UserMode
            {
                PortForwardingRules = new[]
                {
                    new QemuVMSettings.PortForwardingRule { GuestPort = 22, HostPort = "2222", Protocol = "tcp", IsEnabled = true },
                    new QemuVMSettings.PortForwardingRule { GuestPort = 80, HostPort = "8080", Protocol = "tcp", IsEnabled = false },
                },
            },
        };
        var options = new List<string>();
        device.ComputeCommandLine(options, null);
        // Only the enabled forwarding rule appears, taking host port 2222 to guest port 22 over
        // tcp; the 8080 rule is left out because its IsEnabled is false.
        Assert.Equal(new[] { "-device virtio-net-pci,netdev=net0", "-netdev user,id=net0,hostfwd=tcp::2222-:22" }, options);
    }

    [Fact]
    public void AnIsoDiskWithoutExtraOptionsIsGivenTheRawFormat()
    {
        var disk = new QemuVMSettings.VirtualDisk { ImageFile = "/vm/debian.iso" };
        Assert.Equal("-drive file=\"/vm/debian.iso\",format=raw,if=virtio", disk.ComputeCommandLineOption());
    }

    [Fact]
    public void HostAddressFollowsTheGuestNetwork()
    {
        // With no extra options the user-mode network reports 10.0.2.2.
        Assert.Equal("10.0.2.2", new QemuVMSettings.NetworkBackend.UserMode().GetHostIPReference());

        var explicitPrefix = new QemuVMSettings.NetworkBackend.UserMode { ExtraOptions = new[] { new QemuVMSettings.KeyValue { Key = "net", Value = "10.0.5.0/24" } } };
        Assert.Equal("10.0.5.2", explicitPrefix.GetHostIPReference());
    }
}

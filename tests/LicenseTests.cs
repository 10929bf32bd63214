using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

public class LicenseTests
{
    [Fact]
    public void MachineFingerprintHashesTheMachineID()
    {
        string id = File.ReadAllText("/etc/machine-id").Trim();
        byte[] expected = SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes("srv://" + id));

        Assert.Equal(expected, new MachineFingerprint().Fingerprint);
        Assert.Equal(expected, new SeatFingerprint().Fingerprint);
    }
}

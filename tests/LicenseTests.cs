using System;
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

    [Fact]
    public void ActivationRepliesRegisterNothing()
    {
        // The trial that a reply announces ends again when its key block cannot be verified.
        LicenseExpiry.ExpirationDate = DateTime.Now.AddDays(30);
        Assert.Throws<Exception>(() => KeyHolder.p.g(new byte[128]));
        Assert.False(LicenseExpiry.IsTrialValid);

        Assert.Throws<Exception>(() => LicenseManager.Instance.z(new byte[64]));
        Assert.False(LicenseManager.Instance.IsRegistered);
        Assert.False(EditionChecker.IsAvailable(EditionChecker.Edition.Ultimate, false));
    }

    [Fact]
    public void DebugEngineCheckRefusesWithoutLicence()
    {
        // No licence is saved on this machine and no trial runs: reloading registers nothing and
        // the engine's check cancels the breakpoint, memory or session operation behind it.
        LicenseExpiry.MarkExpired();
        TelemetryEvents.q.h(null);
        Assert.False(TelemetryEvents.q.r());
        Assert.Throws<OperationCanceledException>(() => TelemetryReporter.a(TelemetryEvents.q));
    }
}

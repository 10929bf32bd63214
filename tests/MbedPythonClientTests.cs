/*
 * Checks that MbedPythonClient takes the mbed OS version from mbed_version.h in a shared checkout,
 * which it resolves against the project folder, and that Version is null when no shared checkout
 * is set and the project has no mbed-os folder.
 */
using System;
using System.IO;
using VisualGDB.ExternalProjectSubsystems.Embedded.mbed;
using Xunit;

public class MbedPythonClientTests
{
    [Fact]
    public void VersionComesFromTheSharedMbedOsCheckout()
    {
        var root = Path.Combine(Path.GetTempPath(), "mbedclient-" + Guid.NewGuid().ToString("N"));
        try
        {
            var project = Path.Combine(root, "prj");
            var header = Path.Combine(root, "shared", "platform", "include", "platform", "mbed_version.h");
            Directory.CreateDirectory(project);
            Directory.CreateDirectory(Path.GetDirectoryName(header));
            // Major 6, minor 15 and patch 1 give "6.15", so the patch number is not part of
            // Version.
            File.WriteAllLines(header, new[] { "#define MBED_MAJOR_VERSION 6", "#define MBED_MINOR_VERSION 15", "#define MBED_PATCH_VERSION 1" });

            // The shared checkout is stored relative to the project; without one, the project's own mbed-os folder (missing here) is read.
            Assert.Equal("6.15", new MbedPythonClient(new MbedBuildSubsystemSettings { SharedCheckout = "../shared" }, project).Version);
            Assert.Null(new MbedPythonClient(new MbedBuildSubsystemSettings(), project).Version);
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }
}

using System;
using System.IO;

/// <summary>
/// Saves a verified trial key block to the activation file, where LicenseManager reloads it from.
/// </summary>
static class LicenseWriter
{
    public static void b(KeyHolder.TrialKeyBlock block)
    {
        if (block.Data == null)
            throw new InvalidOperationException("No verified key block to save");
        Directory.CreateDirectory(AppHost.DataDirectory);
        File.WriteAllBytes(Path.Combine(AppHost.DataDirectory, "activation.key"), block.Data);
    }
}

/*
 * Two IProcessLauncher implementations that leave the start info unchanged and differ only in
 * readiness and acceptance. The first never accepts a process; the second accepts one after
 * writing a single byte to its standard input.
 */
using System.Diagnostics;
using VisualGDBExtensibility;

class NoOpProcessProbe : IProcessLauncher
{
    public bool IsReady
    {
        get { return false; }
    }

    public void Configure(ProcessStartInfo startupInfo)
    {
    }

    public bool Accepts(Process process)
    {
        return false;
    }
}

class StdinProbe : IProcessLauncher
{
    public bool IsReady
    {
        get { return true; }
    }

    public void Configure(ProcessStartInfo startupInfo)
    {
    }

    public bool Accepts(Process process)
    {
        // On a platform value of zero the byte is never written. If the write throws, the
        // exception is swallowed and the process is rejected.
        if (Platform2.CurrentPlatform != 0)
        {
            try
            {
                process.StandardInput.BaseStream.Write(new byte[] { (int)'U', }, 0, 1);
                return true;
            }
            catch
            {
            }
        }

        return false;
    }
}

/*
 * Starts an external program with a hidden window, logs the command line, and optionally waits for
 * the program to exit.
 */
using System;
using System.Diagnostics;
using VisualGDBExtensibility;

class CommandRunner
{
    public static void Run(string fileName, string arguments, bool wait = false)
    {
        try
        {
            Process p = new Process();
            Diagnostics2.Log.Info("Running " + fileName + " " + arguments + "...");
            p.StartInfo.FileName = fileName;
            p.StartInfo.Arguments = arguments;
            // On OS major version 6 and above, the runas verb requests elevation.
            if (Environment.OSVersion.Version.Major >= 6)
                p.StartInfo.Verb = "runas";
            p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            p.Start();
            if (wait)
                p.WaitForExit();
        }
        catch (Exception e)
        {
            // Failures are logged and swallowed, so callers get no signal that the command did not
            // start.
            Diagnostics2.Log.Error(e, "failed to run command");
        }
    }
}

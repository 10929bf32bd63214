/*
 * Process entry point that marks the main thread STA and forwards the arguments unchanged.
 */
using System;

internal class Launcher
{
    [STAThread]
    private static void Main(string[] args)
    {
        VisualGDB.EntryPoint.Main(args);
    }

    public Launcher()
    {
    }
}

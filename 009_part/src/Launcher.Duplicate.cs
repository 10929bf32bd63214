/*
 * Program entry point that runs on an STA thread and passes the command-line arguments unchanged
 * to EntryPoint.Main.
 */
using System;

internal class Launcher
{
	[STAThread]
	static void Main(string[] args)
	{
		VisualGDB.EntryPoint.Main(args);
	}
}

/*
 * Extension methods on PythonEnvironment that find the mbed.py script under the environment's
 * root, check whether it exists, install the mbed-cli package and run mbed commands through the
 * environment's Python. RunMbedCommand puts the quoted script path before the caller's arguments,
 * and StartMbedProcess wraps that action in a started RunOptions that streams lines to the
 * receiver.
 */
using System;
using System.IO;
using System.Management;
using MeldeTia.Tools;
using MeldeTia;
using ZalmeZa;
using ZalmeZa.Commands;
using Activator = System.Activator;
using Microsoft.Win32;
using Dravidor.GUI.Portable.Legacy;
using ZalmeZa.Building;
using Dravidor.GUI.Portable;

internal static class MbedCommands
{

	public static CommandLineAction RunMbedCommand(this PythonEnvironment t,
		string arguments,
		string baseDir = null,
		ModifiedEnvirionment environment = null)
	{
		var CliExeLocation = GetMbedScriptPath(t.RootPath);
		return t.PythonCommand($"\"{CliExeLocation}\" " + arguments, baseDir, environment);
	}

	public static RunOptions StartMbedProcess(this PythonEnvironment t,
		string arguments,
		string baseDir,
		ILineListener receiver)
	{
		var executor = new RunOptions(t.RunMbedCommand(arguments, baseDir, null), receiver, null, RunOptions.Flags.Default, null);
		executor.Start();
		return executor;
	}

	public static void InstallMbedPackages(this PythonEnvironment python)
	{
		python.InstallPackages("mbed-cli", "Failed to install mbed packages", HelpTopics.HelpTopic.MbedPython);
	}

	internal static string GetMbedScriptPath(string pythonLocation)
	{
		// The relative path is fixed: a root of C:\Py gives C:\Py\lib\site-packages\mbed\mbed.py.
		return System.IO.Path.Combine(pythonLocation, @"lib\site-packages\mbed\mbed.py");
	}

	public static bool IsMbedInstalled(this PythonEnvironment py)
	{
		// A null environment or an empty root returns false without touching the disk.
		if (string.IsNullOrEmpty(py?.RootPath))
			return false;
		return File.Exists(GetMbedScriptPath(py.RootPath));
	}
}

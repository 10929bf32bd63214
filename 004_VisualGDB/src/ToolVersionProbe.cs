/*
 * Runs a tool with a version flag and pulls its version, and optionally its target, out of the
 * output lines. RunAndMatchVersion launches the command through the CommandRunner2 with a 10000
 * timeout value, collects every output line, then scans them with regexes. The three wrappers pass
 * GCC, GDB or GNU make regexes and take capture group 2 as the version. Failures either throw
 * BuildCommandException or return null, depending on throwOnError.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia;
using ZalmeZa.Commands;
using VisualGDB.Backend;
using VisualGDBExtensibility;
using ZalmeZa;
using ZalmeZa.Building;

class ToolVersionProbe
{
    public static ToolProbeResult RunAndMatchVersion(CommandRunner2 launcher, string fileName, ModifiedEnvirionment env,
		SerializableRegex targetRegex, SerializableRegex versionRegex, int resultsIndex, OutputLineHandler handler, bool throwOnError = true, string parameter = "-v", bool versionMayBeUnknown = false, SerializableRegex reSucknessMarker = null)
	{
		List<string> lines = new List<string>();
		// Output lines are buffered here so the regexes can scan them after the process ends. The
		// caller's handler is chained on, not substituted.
		var handler1 = new OutputLineHandler((str, type) => lines.Add(str));
		OutputLineHandler cbFull = handler1;
		if (handler != null)
		{
			cbFull += handler;
			// Echoes the command line to the caller's handler before it runs.
			handler(fileName + " " + parameter, ZalmeZa.Building.OutputLineType.Raw);
		}

		var action = new CommandLineAction() { Command = fileName, Arguments = parameter, Environment = env };
		var cr = launcher.RunCommand(action.Command, action.Arguments, action.WorkingDirectory, action.Environment, 10000, CommandFlags.None, cbFull);
		// A nonzero exit fails the probe unless versionMayBeUnknown is set, in which case the
		// output is still scanned.
		if (cr.ExitCode != 0 && !versionMayBeUnknown)
		{
			if (!throwOnError)
				return null;

			throw new BuildCommandException(action, launcher.HostSettings, "Failed to launch " + PathUtil2.ToFullPath(fileName), lines.ToArray(), cr.ExitCode);
		}

		ToolProbeResult res = new ToolProbeResult();
		bool sucknessDetected = false;

		// Later matching lines overwrite earlier values, so the last match wins. The version comes
		// from group resultsIndex, and the target always comes from group 1.
		foreach (var line in lines)
		{
			var m = versionRegex.Match(line);
			if (m.Success)
				res.Version = m.Groups[resultsIndex].ToString();

			if (targetRegex != null)
			{
				m = targetRegex.Match(line);
				if (m.Success)
					res.Target = m.Groups[1].ToString();
			}

			if (reSucknessMarker != null && reSucknessMarker.IsMatch(line))
				sucknessDetected = true;
		}

		// If no version matched but the marker regex hit some line, the probe reports "Unknown"
		// rather than failing.
		if (res.Version == null && sucknessDetected)
			res.Version = "Unknown";

		if (res.Version == null)
		{
			if (!throwOnError)
				return null;

			// The error entry carries the version regex text, so the failure shows which pattern
			// matched nothing.
			throw new BuildCommandException(action, launcher.HostSettings, "Failed to launch " + PathUtil2.ToFullPath(fileName), lines.ToArray(), cr.ExitCode,
				new BuildErrorEntry("(version regex)", versionRegex.ToString(), true));
		}

		return res;
	}

	public static ToolProbeResult GetCompilerVersion(CommandRunner2 launcher, string fileName, ModifiedEnvirionment env, OutputLineHandler handler, bool throwOnError = true)
	{
		return RunAndMatchVersion(launcher, fileName, env, RegularExpressionCollection.Instance.ToolchainTester.GCCTarget, RegularExpressionCollection.Instance.ToolchainTester.GCCVersion, 2, handler, throwOnError);
	}

	public static ToolProbeResult GetGdbVersion(CommandRunner2 launcher, string fileName, ModifiedEnvirionment env, OutputLineHandler handler, bool throwOnError = true)
	{
		return RunAndMatchVersion(launcher, fileName, env, RegularExpressionCollection.Instance.ToolchainTester.GDBTarget, RegularExpressionCollection.Instance.ToolchainTester.GDBVersion, 2, handler, throwOnError);
	}

	public static ToolProbeResult GetMakeVersion(CommandRunner2 launcher, string fileName, ModifiedEnvirionment env, OutputLineHandler handler, bool throwOnError = true)
	{
		// The target regex is null here, so Target stays unset.
		return RunAndMatchVersion(launcher, fileName, env, null, RegularExpressionCollection.Instance.ToolchainTester.GNUMakeVersion, 2, handler, throwOnError);
	}
}

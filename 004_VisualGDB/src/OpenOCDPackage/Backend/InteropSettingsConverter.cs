/*
 * Builds an OpenOCDSettings object from a VS Code-style launch configuration held by an interop
 * translation context. BuildSettingsFromInteropFiles finds the "configurations" list and
 * deserializes each entry. It passes the first entry whose servertype is "openocd" to
 * SynchronizeOpenOCDConfiguration, which fills in the binary path, the command line and,
 * optionally, the startup commands. If the context is not the interop kind, or the list is missing
 * or empty, the settings come back with only the hint set.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BSPEngine;
using ZalmeZa.FileFormats;

namespace OpenOCDPackage.Backend
{
	public static class InteropSettingsConverter
	{
		public const string DefaultInteropConfigurationHint = "(default)";
		public static OpenOCDSettings BuildSettingsFromInteropFiles(JSONTranslationContext ctx, string interopModeHint)
		{
			// A null hint becomes "(default)", so even the early returns below yield settings that
			// carry a hint.
			var res = new OpenOCDSettings { InteropModeHint = interopModeHint ?? DefaultInteropConfigurationHint };
			// The cast gives null for any other context type, which leads to the bare settings
			// being returned.
			var tr = (ctx as json.InteropTranslationContext)?.Translation;
			if (tr == null)
				return res;

			var openocdConfs = tr.TryLookupByPath("configurations") as JSONObject.List;
			if (openocdConfs == null || openocdConfs.Contents.Length == 0)
				return res;

			foreach (var cfg in openocdConfs.Contents)
			{
				var oc = JSON.FromJSON<VSCodeLaunchConfiguration>(cfg);
				if (oc.servertype == "openocd")
				{
					SynchronizeOpenOCDConfiguration(res, oc, ctx);
					// Only the first matching entry is applied; any later "openocd" entries are
					// ignored.
					break;
				}
			}
			return res;
		}

		static void SynchronizeOpenOCDConfiguration(OpenOCDSettings settings, VSCodeLaunchConfiguration oc, JSONTranslationContext ctx)
		{
			settings.OpenOCDBinaryPath = ctx.NormalizePath(oc.serverpath);
			// Each config file becomes -f "path" and each launch command becomes -c "cmd", both
			// passed through NormalizePath; e.g. configFiles ["a.cfg"] and commands ["init"]
			// produce -f "a.cfg" -c "init" once the trailing space is trimmed.
			StringBuilder cl = new StringBuilder();
			if (oc.configFiles != null)
				foreach (string f in oc.configFiles ?? new string[0])
					cl.AppendFormat("-f \"{0}\" ", ctx.NormalizePath(f));
			if (oc.openOCDLaunchCommands != null)
				foreach (string f in oc.openOCDLaunchCommands ?? new string[0])
					cl.AppendFormat("-c \"{0}\" ", ctx.NormalizePath(f));
			settings.CommandLine = cl.ToString().TrimEnd();
			// The presence of the array, even an empty one, replaces the startup commands with
			// this fixed sequence; its entries are not copied.
			if (oc.overrideLaunchCommands != null)
			{
				settings.StartupCommands.Clear();
				settings.StartupCommands.Add("set remotetimeout 60");
				settings.StartupCommands.Add("target extended-remote :$$SYS:GDB_PORT$$");
				settings.StartupCommands.Add("mon halt");
				settings.StartupCommands.Add("mon reset init");
				settings.StartupCommands.Add("load");
			}
		}
	}

	/// <summary>
	/// Deserialization target for one launch configuration entry; the converter reads only
	/// servertype, serverpath, configFiles, openOCDLaunchCommands and overrideLaunchCommands, and
	/// ToString shows the name.
	/// </summary>
	public class VSCodeLaunchConfiguration
	{
		public string name;
		public string cwd;
		public string executable;
		public string request;
		public string type;
		public string servertype;
		public string serverpath;
		public string gdbPath;
		public string[] debuggerArgs;
		public string device;
		public string showDevDebugOutput;
		public string[] configFiles;
		public string svdFile;
		public string runToEntryPoint;
		public string[] overrideLaunchCommands;
		public string[] openOCDLaunchCommands;
		public override string ToString()
		{
			return name;
		}
	}
}

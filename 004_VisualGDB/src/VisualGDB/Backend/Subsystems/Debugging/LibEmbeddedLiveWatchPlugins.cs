/*
 * Discovers plug-in descriptions for RTOS profiles, live-watch plug-ins and FLASH patchers by
 * reading an XML file from each subfolder of the BSP folder and the cache root. Each kind is
 * loaded once into a static array. The lookup methods filter these arrays by the target's symbol
 * names and machine ID, or by toolchain and device ID. The live-watch and FLASH patcher methods
 * also load the named assembly and create the plug-in class through reflection. Live-watch
 * failures are logged and skipped, whereas CreateFlashPatcher throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;
using MeldeTia.Tools;
using VisualGDBExtensibility.LiveWatch;
using VisualGDB.Backend.Subsystems.Debugging;
using BSPEngine;

class PatcherFactory
{
	/// <summary>
	/// Static initializers run once, on the first use of the class, so folders added afterwards are
	/// not seen by these arrays.
	/// </summary>
	static LanlaLix.Logic.EmbeddedRTOSProfile[] BuiltinRTOSProfiles = LoadEmbeddedPlugins<LanlaLix.Logic.EmbeddedRTOSProfile>("RTOSProfiles", "RTOS.xml");
	static LanlaLix.Logic.LiveWatchPlugin[] BuiltinLiveWatchPlugins = LoadEmbeddedPlugins<LanlaLix.Logic.LiveWatchPlugin>("LiveWatchPlugins", "plugin.xml");
	static EmbeddedFLASHPatcher[] BuiltinFLASHPatchers = LoadEmbeddedPlugins<EmbeddedFLASHPatcher>("FLASHPatchers", "FLASHPatcher.xml");

	static _Ty[] LoadEmbeddedPlugins<_Ty>(string pluginSubdir, string pluginFile) where _Ty : LanlaLix.Logic.ProfileWithBaseDir
	{
		List<_Ty> rs = new List<_Ty>();
		try
		{
			// The BSP folder is scanned before the cache, and both contribute entries; duplicates
			// are not removed. Each immediate subfolder holding the named XML file yields one
			// entry.
			foreach(string dir in new[] { AppHost.LocateBSPFolder(pluginSubdir), Path.Combine(AppHost.CacheRoot, pluginSubdir) })
				if(Directory.Exists(dir))
					foreach(string subdir in Directory.GetDirectories(dir))
					{
						string fn = Path.Combine(subdir, pluginFile);
						if(File.Exists(fn))
						{
							try
							{
								var rp = XmlTools.LoadObject<_Ty>(fn);
								// Relative plug-in paths in the description are later resolved
								// against this subfolder.
								rp.BaseDirectory = subdir;
								rs.Add(rp);
							}
							catch(Exception ex)
							{
								// A broken XML file skips only that subfolder. The outer catch
								// keeps whatever was loaded before an enumeration failure.
								Diagnostics2.Log.Error(ex, "failed to load embedded plugin from " + subdir);
							}
						}
					}
		}
		catch (Exception ex)
		{
			Diagnostics2.Log.Error(ex, "failed to load embedded plugins");
		}
		return rs.ToArray();
	}

	public static LanlaLix.Logic.EmbeddedRTOSProfile FindBestRtosProfile(HashSet<string> symbols, int machineID)
	{
		// A profile qualifies only if it lists required symbols, its machine list is null or
		// contains machineID, and every required symbol is present. A name such as "a|b" is
		// satisfied by either alternative. The highest AutoDetectPriority wins, ties keep load
		// order, and null is returned when nothing qualifies.
		return BuiltinRTOSProfiles.Where(r => r.RequiredSymbols != null && (r.SupportedMachineIDs == null || r.SupportedMachineIDs.Contains(machineID)) 
			&& r.RequiredSymbols.All(rs => { if(rs.SymbolName.Contains('|')) return rs.SymbolName.Split('|').Any(symbols.Contains); else return symbols.Contains(rs.SymbolName); }))
			.OrderByDescending(r => r.AutoDetectPriority).FirstOrDefault();
	}

	public static VisualGDBExtensibility.LiveWatch.ILiveWatchPlugin[] CreateLiveWatchPlugins(HashSet<string> embeddedSymbols, int machineID)
	{
		List<VisualGDBExtensibility.LiveWatch.ILiveWatchPlugin> rs = new List<VisualGDBExtensibility.LiveWatch.ILiveWatchPlugin>();

		// Each matching plug-in is created independently, so one failure does not drop the others.
		foreach (var lwp in BuiltinLiveWatchPlugins)
			if (PluginMatches(lwp, embeddedSymbols, machineID))
			{
				try
				{
					PathSegments.EnsureOfficialVisualGDBBuild();
					// Needs a public parameterless constructor. A missing type or constructor ends
					// in the catch below, so that plug-in is skipped rather than failing the whole
					// list. LoadFrom, as for FLASH patchers, so that an assembly already loaded
					// (the core itself) is reused and its interface types stay the same.
					var pi = (VisualGDBExtensibility.LiveWatch.ILiveWatchPlugin)Assembly.LoadFrom(Path.Combine(lwp.BaseDirectory, lwp.PluginModule)).GetType(lwp.PluginClass).GetConstructor(new Type[0]).Invoke(new object[0]);
					if(pi != null)
						rs.Add(pi);
				}
				catch (Exception ex)
				{
					Diagnostics2.Log.Error(ex, "failed to load plugin for " + lwp.UniqueID);
				}
			}
		
		return rs.ToArray();
	}

	private static bool PluginMatches(LanlaLix.Logic.LiveWatchPlugin lwp, HashSet<string> embeddedSymbols, int machineID)
	{
		// A null machine list accepts every machine, and null symbol lists count as empty. Names
		// here are matched exactly, with no '|' alternatives.
		if (lwp.SupportedMachineIDs != null && !lwp.SupportedMachineIDs.Contains(machineID))
			return false;
		foreach (var s in lwp.RequiredSymbols.EnsureNotNull())
			if (!embeddedSymbols.Contains(s))
				return false;
		foreach (var s in lwp.IncompatibleSymbols.EnsureNotNull())
			if (embeddedSymbols.Contains(s))
				return false;
		return true;
	}

	public static PatcherContext CreateFlashPatcher(FLASHPatcherSettings patcher, bool forReset = false)
	{
		// The match is on UniqueID against the ID in the settings; a null settings object yields a
		// null ID.
		var p = BuiltinFLASHPatchers.FirstOrDefault(r => r.UniqueID == patcher?.ID);
		if (p == null)
			throw new Exception("Unknown FLASH patcher: " + patcher?.ID);
		// A missing PluginFile becomes a placeholder name, so it fails the existence check with a
		// readable message.
		var fn = Path.Combine(p.BaseDirectory, p.PluginFile ?? "[undefined]");
		if (!File.Exists(fn))
			throw new FileNotFoundException("Missing " + fn);
		// A missing class name and a class absent from the assembly each throw their own message.
		var pluginType = Assembly.LoadFrom(fn).GetType(p.PluginClass ?? throw new Exception("Plugin class not defined for " + patcher.ID)) ?? throw new Exception("Missing " + p.PluginClass + " in " + p.PluginFile);
		// The class needs a parameterless constructor. The as-cast turns a type that does not
		// implement IFLASHPatcher into a descriptive error instead of a null patcher.
		return new PatcherContext(p, Activator.CreateInstance(pluginType) as IFLASHPatcher ?? throw new Exception(string.Format("{0} does not implement {1}", pluginType, nameof(IFLASHPatcher))), p.Configuration, patcher, forReset);
	}

	public static EmbeddedFLASHPatcher[] GetApplicablePatchers(LoadedBSP.ConfiguredMCU eol, out EmbeddedFLASHPatcher defaultPatcher)
	{
		// The toolchain's GNU target ID and compatible target ID, with duplicates and nulls
		// removed.
		string[] dependencyTable = new[] { eol?.BSP?.Toolchain?.Toolchain?.GNUTargetID, eol?.BSP?.Toolchain?.Toolchain?.CompatibleTargetID }.Distinct().WhereNotNullArray();
		// With no MCU, every patcher applies; otherwise a patcher needs at least one supported
		// target among these IDs.
		var matchingPatchers = (eol == null) ? BuiltinFLASHPatchers : BuiltinFLASHPatchers.ArrayWhere(r => r.SupportedTargets.Intersect(dependencyTable).Any());
		// The default is the first matching patcher whose device regex matches the expanded MCU
		// ID. A null regex never matches, and the default is null when there is no MCU ID.
		defaultPatcher = eol?.ExpandedMCU?.ID == null ? null : matchingPatchers?.FirstOrDefault(r => r.SupportedDevices.Any(s => s.NameRegex?.IsMatch(eol.ExpandedMCU.ID) ?? false));

		return matchingPatchers;
	}
}

namespace VisualGDB.Backend.Subsystems.Debugging
{
	/// <summary>
	/// Deserialized from each FLASHPatcher.xml; CreateFlashPatcher matches UniqueID against the ID
	/// in the settings.
	/// </summary>
	public class EmbeddedFLASHPatcher : LanlaLix.Logic.ProfileWithBaseDir
	{
		public string UniqueID;
		public string Name;
		public string[] SupportedTargets;
		public DeviceSpecifier[] SupportedDevices;
		public string PluginFile;
		public string PluginClass;
		public string PrimaryRAMBase;

		/// <summary>
		/// The Configuration element is kept as raw XML and handed to PatcherContext unparsed.
		/// </summary>
		[XmlAnyElement("Configuration")]
		public XmlElement Configuration;

		public override string ToString()
		{
			return Name;
		}

		public struct DeviceSpecifier
		{
			public SerializableRegularExpression NameRegex;
		}
	}
}

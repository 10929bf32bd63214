/*
 * Builds board support packages for a toolchain from Keil device packs found on disk.
 * ScanPackEntries walks each search root as vendor/pack/version folders, and LoadDescription reads
 * every .pdsc file in one version folder. ParseDescription turns each family, subfamily and device
 * element into MCU families and MCUs, with options set on a device overriding those inherited from
 * its subfamily. FindBsp finds a single pack again from the "KEIL:vendor/pack" ID that
 * LoadDescription stores as PackageID, falling back to the highest installed version when the
 * requested one is missing.
 */
using BSPEngine;
using Dravidor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using System.IO;
using Microsoft.Win32;
using MeldeTia.Tools;
using Dravidor.Expressions;

class KeilBspSynthesizer
{
	/// <summary>
	/// Family IDs are this prefix plus the sanitized Dfamily value, so they stay valid identifiers
	/// even when the family name has spaces or punctuation.
	/// </summary>
	private const string PseudoFamilyPrefix = "com_dravidor_generated_keil_family_";
	/// <summary>
	/// Prefix for system variable keys built from D-attributes, so "Dcore" becomes "KEIL:Dcore"; it
	/// has the same text as PackId's own prefix.
	/// </summary>
	public const string KeilScheme = "KEIL:";

	public List<LoadedBSP> LoadBspsForToolchain(LoadedToolchain toolchain)
	{
		// WhereNotNull drops any null that LoadDescription returns, so one bad pack does not leave
		// a hole in the list.
		return ScanPackEntries(toolchain.Directory).Select(d => LoadDescription(toolchain, d)).WhereNotNull().ToList();
	}

	private LoadedBSP LoadDescription(LoadedToolchain toolchain, PackEntry package)
	{
		// PackageID is "KEIL:vendor/pack", which PackId.Parse in FindBsp can turn back into a
		// vendor and pack.
		var result = new BoardSupportPackage { PackageID = package.Id.ToString(), PackageVersion = package.Version };
		foreach(var f in Directory.GetFiles(package.Path, "*.pdsc"))
		{
			try
			{
				var doc = new XmlDocument();
				doc.Load(f);
				// Each .pdsc replaces MCUFamilies and SupportedMCUs on result, so with several
				// files the last one parsed wins; a file that throws is logged and skipped, and a
				// BSP is still built from whatever was set.
				ParseDescription(package.Path, package.Id, doc, result);
			}
			catch (Exception ex)
			{
				ReportError(f, ex);
			}
		}
		return LoadedBSP.SynthesizeForToolchain(toolchain, package.Path, result);
	}

	DeviceOptions TryParseToolFlags(XmlElement parent)
	{
		var result = new DeviceOptions { Headers = new List<string>(), Defines = new List<string>(), Options = new Dictionary<string, string>() };

		foreach (XmlElement flags in XmlExtensions.SelectElements(parent, "compile"))
		{
			if (XmlExtensions.TryGetAttribute(flags, "header", out var hd))
				result.Headers.Add(hd);
			if (XmlExtensions.TryGetAttribute(flags, "define", out var df))
				result.Defines.Add(df);
		}

		foreach(var attr in parent.Attributes.OfType<XmlAttribute>())
		{
			if(attr.Name.StartsWith("D"))
				result.Options[attr.Name] = attr.Value;
		}

		result.SvdFile = (parent.SelectSingleNode("debug/@svd") as XmlAttribute)?.Value;

		return result;
	}

	void ParseDescription(string directory, PackId packageID, XmlDocument doc, BoardSupportPackage package)
	{
		var families = new List<MCUFamily>();
		var mcus = new List<MCU>();

		foreach (XmlElement family in XmlExtensions.SelectElements(doc, "package/devices/family"))
		{
			if(XmlExtensions.TryGetAttribute(family, "Dfamily", out var dfamily) && XmlExtensions.TryGetAttribute(family, "Dvendor", out var dvendor))
			{
				dvendor = KeyValueSplitter.GetPrefix(dvendor, ':', dvendor);
				var familyHeaders = TryParseToolFlags(family);

				var headerCPU = default(ProcessorInfo);
				TryExtractCPUCoreAndFPU(family, familyHeaders, ref headerCPU);
				var fam = new MCUFamily
				{
					ID = PseudoFamilyPrefix + NativePath.SanitizeName(dfamily, NativePath.SanitizeOptions.Identifier),
					UserFriendlyName = dfamily,
					CompilationFlags = familyHeaders.ToToolFlags(),
					AdditionalSystemVars = familyHeaders.ToSysVarEntries(),
					AdditionalHeaderFiles = familyHeaders.Headers.Select(NormalizePath).ToArray()
				};

				families.Add(fam);
				// subCPU starts as a copy of the family's ProcessorInfo struct, so processor
				// attributes on a subfamily never change the values its sibling subfamilies
				// inherit.
				foreach (XmlElement subfam in XmlExtensions.SelectElements(family, "subFamily"))
				{
					if (XmlExtensions.TryGetAttribute(subfam, "DsubFamily", out var subfamily))
					{
						var subfamilyHeaders = TryParseToolFlags(subfam);
						var subCPU = headerCPU;
						TryExtractCPUCoreAndFPU(subfam, subfamilyHeaders, ref subCPU);
						// A subfamily without its own debug/@svd inherits the family's SVD file,
						// which ParseMCU then passes on to each of its devices.
						subfamilyHeaders.SvdFile = subfamilyHeaders.SvdFile ?? familyHeaders.SvdFile;
						foreach (XmlElement device in XmlExtensions.SelectElements(subfam, "device"))
							ParseMCU(mcus, fam, dvendor + "\\" + dfamily + "\\" + subfamily, device, subfam, subfamilyHeaders, subCPU);
					}
				}

				foreach (XmlElement device in XmlExtensions.SelectElements(family, "device"))
					ParseMCU(mcus, fam, dvendor + "\\" + dfamily, device, null, default(DeviceOptions), headerCPU);
			}
		}

		package.MCUFamilies = families.ToArray();
		package.SupportedMCUs = mcus.ToArray();
	}

	/// <summary>
	/// Reads every "processor" child in order, so a later element overrides Core and Fpu from an
	/// earlier one. Every D-attribute on it is also copied into flags.Options.
	/// </summary>
	private static void TryExtractCPUCoreAndFPU(XmlElement element, DeviceOptions flags, ref ProcessorInfo core)
	{
		foreach (XmlElement processor in XmlExtensions.SelectElements(element, "processor"))
		{
			foreach (var attr in processor.Attributes.OfType<XmlAttribute>())
			{
				// This changes the XML attribute in place, so Dfpu="1" is stored as "FPU" in both
				// flags.Options and core.Fpu.
				if (attr.Name == "Dfpu" && attr.Value == "1")
					attr.Value = "FPU";
				if (attr.Name.StartsWith("D"))
					flags.Options[attr.Name] = attr.Value;
			}

			if(XmlExtensions.TryGetAttribute(processor, "Dcore", out var cpu))
				core.Core = cpu;

			if (XmlExtensions.TryGetAttribute(processor, "Dfpu", out var fpu))
				core.Fpu = fpu;
		}
	}

	/// <summary>
	/// Relative pack paths become BSP-root variables with forward slashes, for example
	/// "Device\Include\x.h" gives "$$SYS:BSP_ROOT$$/Device/Include/x.h"; rooted paths are kept as
	/// they are, and null or empty gives null.
	/// </summary>
	static string NormalizePath(string path)
	{
		if (string.IsNullOrEmpty(path))
			return null;
		if (Path.IsPathRooted(path))
			return path;
		return "$$SYS:BSP_ROOT$$/" + path.Replace('\\', '/');
	}

	void ParseMCU(List<MCU> dstMCU, MCUFamily family, string path, XmlElement device, XmlElement deviceExtension, DeviceOptions familyFlags, ProcessorInfo baseCPU)
	{
		// Devices without a Dname are skipped, because the name becomes both the ID and the
		// display name.
		if (!XmlExtensions.TryGetAttribute(device, "Dname", out var dname))
			return;

		var flags = TryParseToolFlags(device);
		var cpu = baseCPU;
		TryExtractCPUCoreAndFPU(device, flags, ref cpu);

		// The null checks are needed for direct family devices, whose familyFlags is a default
		// struct. Device headers and defines come before the inherited ones.
		flags.Headers.AddRange(familyFlags.Headers ?? new List<string>());
		flags.Defines.AddRange(familyFlags.Defines ?? new List<string>());
		// Device options win over inherited ones: if both set Dclock, the device's value is kept.
		if (familyFlags.Options?.Count > 0)
			foreach (var kv in familyFlags.Options)
				if (!flags.Options.ContainsKey(kv.Key))
					flags.Options[kv.Key] = kv.Value;

		// Takes the first known Keil CPU type whose PackCore equals the core and whose FPU
		// matches; with no match CPUType is left null.
		var type = KnownDataFiles.KeilCPUTypes.Value.FirstOrDefault(x => x.PackCore == cpu.Core && x.MatchesFPU(cpu.Fpu));

		var memory = new List<MCUMemory>();
		// Memory elements come from the device first and then from its subfamily, which is null
		// for direct family devices and dropped by WhereNotNull.
		foreach (var extElement in new[] { device, deviceExtension }.WhereNotNull())
		{
			foreach (XmlElement mem in XmlExtensions.SelectElements(extElement, "memory"))
			{
				if (XmlExtensions.TryGetAttribute(mem, "id", out var id)
					&& XmlExtensions.TryGetAttribute(mem, "start", out var start)
					&& XmlExtensions.TryGetAttribute(mem, "size", out var size)
					&& KeyValueSplitter.ParseULong(start, out var startAddr)
					&& KeyValueSplitter.ParseULong(size, out var sizeI))
					memory.Add(new MCUMemory { Address = startAddr, Size = sizeI, Name = id });
			}
		}

		dstMCU.Add(new MCU
		{
			ID = dname,
			FamilyID = family.ID,
			UserFriendlyName = dname,
			AdditionalHeaderFiles = flags.Headers.Select(NormalizePath).ToArray(),
			CompilationFlags = flags.ToToolFlags(),
			MemoryMap = new AdvancedMemoryMap { Memories = memory.ToArray() },
			HierarchicalPath = path,
			MCUDefinitionFile = flags.SvdFile ?? familyFlags.SvdFile,
			KeilExtension = new KeilExtension { CPUType = type?.ID, EntryPoint = "Reset_Handler", FirstSymbol = "__Vectors" },
			AdditionalSystemVars = flags.ToSysVarEntries()
		}.With(mcu =>
			{
				// FLASH and RAM bounds come only from regions named IROM1 and IRAM1; if either is
				// absent, those MCU fields keep their default values.
				var flash = memory.FirstOrDefault(mem => mem.Name == "IROM1");
				if (flash != null)
				{
					mcu.FLASHBase = (uint)flash.Address;
					mcu.FLASHSize = (int)flash.Size;
				}
				var ram = memory.FirstOrDefault(mem => mem.Name == "IRAM1");
				if (ram != null)
				{
					mcu.RAMBase = (uint)ram.Address;
					mcu.RAMSize = (int)ram.Size;
				}
			}
		));
	}

	/// <summary>
	/// Returns null for IDs without the KEIL: prefix or with "..", and also when no search root
	/// holds the pack with a version that has a .pdsc file.
	/// </summary>
	public LoadedBSP FindBsp(LoadedToolchain toolchain, string id, string requiredVersion)
	{
		var allPaths = PackId.Parse(id);
		if (!allPaths.IsComplete)
			return null;

		foreach (var path in EnumerateSearchDirectories(toolchain.Directory))
		{
			var candidate = Path.Combine(path, allPaths.Vendor + "\\" + allPaths.Pack);
			if (Directory.Exists(candidate))
			{
				// An empty version, or one whose folder is missing, falls back to the highest
				// version folder holding a .pdsc: asking for 3.0.0 with only 2.1.0 and 2.4.0
				// installed loads 2.4.0.
				if (string.IsNullOrEmpty(requiredVersion) || !Directory.Exists(Path.Combine(candidate, requiredVersion)))
				{
					var dir = Directory.GetDirectories(candidate).Where(d => Directory.GetFiles(d, "*.pdsc").Length > 0)
						.OrderByDescending(d => Path.GetFileName(d), new VersionComparer(false)).FirstOrDefault();
					// A pack folder with no usable version in this root does not end the search;
					// the next root is tried.
					if (dir == null)
						continue;
					requiredVersion = Path.GetFileName(dir);
				}

				return LoadDescription(toolchain, new PackEntry(allPaths, requiredVersion, Path.Combine(candidate, requiredVersion)));
			}
		}

		return null;
	}

	void ReportError(string file, Exception ex)
	{
		Diagnostics2.Log.Error(ex, "failed to parse " + file);
	}

	public static IEnumerable<string> EnumerateSearchDirectories(string preferredKeilDirectory)
	{
		// The first two roots are yielded without checking that they exist; callers test them. A
		// Keil folder X\ARM gives X\pack.
		yield return Path.GetFullPath(Path.Combine(preferredKeilDirectory ?? "", @"..\pack"));
		yield return Path.Combine(AppHost.DataDirectory, "Arm\\Packs");
		// Extra directories come from a semicolon-separated setting; empty entries, missing
		// folders and paths that make Directory.Exists throw are left out.
		foreach (var extraDirectory in (AppHost.ActionRunner.Settings.Embedded.Keil.ExtraPackDirectories ?? "").Split(';'))
		{
			bool exists;
			try
			{
				exists = extraDirectory != "" && Directory.Exists(extraDirectory);
			}
			catch
			{
				exists = false;
			}

			if (exists)
				yield return extraDirectory;
		}
	}

	public static IEnumerable<PackEntry> ScanPackEntries(string preferredKeilDirectory)
	{
		Diagnostics2.Log.Info("Looking for Keil packages for " + preferredKeilDirectory + "...");
		List<PackEntry> result = new List<PackEntry>();

		// A preferred directory that is set but does not exist gives an empty result instead of
		// scanning the other roots.
		if (string.IsNullOrEmpty(preferredKeilDirectory) || Directory.Exists(preferredKeilDirectory))
		{
			foreach (var rootDirectory in EnumerateSearchDirectories(preferredKeilDirectory))
			{
				if(!Directory.Exists(rootDirectory))
				{
					Diagnostics2.Log.Info("Skipping missing " + rootDirectory + "...");
					continue;
				}

				Diagnostics2.Log.Info("Scanning " + rootDirectory + "...");
				int count = 0;
				foreach (var vendorDirectory in Directory.GetDirectories(rootDirectory))
				{
					var vendorName = Path.GetFileName(vendorDirectory);
					// Vendor folders whose names start with "." are not scanned.
					if (vendorName.StartsWith("."))
						continue;
					foreach (var familyDirectory in Directory.GetDirectories(vendorDirectory))
					{
						var familyName = Path.GetFileName(familyDirectory);
						// Every version folder is listed, even one without a .pdsc file; such an
						// entry loads as an empty package later.
						foreach (var version in Directory.GetDirectories(familyDirectory).OrderBy(Path.GetFileName, new VersionComparer(false)))
						{
							var version2 = Path.GetFileName(version);
							var id = new PackId(vendorName, familyName);
							result.Add(new PackEntry(id, version2, version));
							count++;
						}
					}
				}

				Diagnostics2.Log.Info($"Found {count} packages in {rootDirectory}.");
			}
		}

		return result;
	}

	public struct PackId
	{
		public readonly string Vendor;
		public readonly string Pack;
		/// <summary>
		/// Parse returns a default PackId on any rejected input, and this property is how callers
		/// tell it failed.
		/// </summary>
		public bool IsComplete => !string.IsNullOrEmpty(Vendor) && !string.IsNullOrEmpty(Pack);

		public PackId(string vendor, string name)
		{
			Vendor = vendor;
			Pack = name;
		}

		const string KeilPrefix = "KEIL:";
		public override string ToString() => KeilPrefix + Vendor + '/' + Pack;

		public static PackId Parse(string id)
		{
			if (id?.StartsWith(KeilPrefix) != true)
				return new PackId();
			id = id.Substring(KeilPrefix.Length);
			if (id.Contains(".."))
				return new PackId();	//Path traversal exploit?
			// "KEIL:ST/IXVIRO32F4xx_DFP" gives Vendor "ST" and Pack "IXVIRO32F4xx_DFP".
			var kv = KeyValueSplitter.SplitAtNearestSeparator(id, '/', null, null);
			return new PackId(kv.Key, kv.Value);
		}
	}

	public struct PackEntry
	{
		public readonly PackId Id;
		public readonly string Version;
		public readonly string Path;

		public PackEntry(PackId id, string version, string directory)
		{
			Id = id;
			Version = version;
			Path = directory;
		}
	}

	private struct DeviceOptions
	{
		public List<string> Defines;
		public List<string> Headers;
		public Dictionary<string, string> Options;
		public string SvdFile;

		/// <summary>
		/// Include directories are the parent folders of the normalized headers, so header
		/// "Device/Include/x.h" adds "$$SYS:BSP_ROOT$$/Device/Include".
		/// </summary>
		public ToolFlags ToToolFlags()
		{
			return new ToolFlags
			{
				PreprocessorMacros = Defines.EnsureNotNull().ToArray(),
				IncludeDirectories = Headers.EnsureNotNull().Select(h => PathUtil2.ParentDirectory(NormalizePath(h))).ToArray()
			};
		}

		public SysVarEntry[] ToSysVarEntries()
		{
			return (Options ?? new Dictionary<string, string>()).Select(kv => new SysVarEntry { Key = KeilScheme + kv.Key, Value = kv.Value }).ToArray();
		}
	}

	private struct ProcessorInfo
	{
		public string Core;
		public string Fpu;
	}
}

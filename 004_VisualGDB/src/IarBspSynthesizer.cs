/*
 * Builds board support packages for an IAR toolchain from its device configuration files. Each
 * toolchain subdirectory that has `config\devices` contributes one package entry per child
 * directory. Each entry is loaded from an XML cache, or rebuilt by scanning `.menu` files, when
 * the cache is missing, unreadable or stale. Each menu points to a sectioned device file. Its
 * CHIP, CORE, LINKER FILE and DDF FILE keys fill in compiler flags, the linker script, a memory
 * map parsed from the linker file, and an SFR file path.
 */
using BSPEngine;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using static VisualGDB.Backend.IARRules;
using System.Text.RegularExpressions;
using System.Globalization;
using MeldeTia.Tools;

internal class IarBspSynthesizer
{
    /// <summary>
    /// First ruleset found for the toolchain path, possibly null; it is used only to substitute FPU
    /// names.
    /// </summary>
    Ruleset Rules;

    public IarBspSynthesizer(string toolchainPath)
    {
        Rules = KnownDataFiles.IARRules.Value.LookupRulesets(toolchainPath, true).FirstOrDefault();
    }

    /// <summary>
    /// Entries whose load yields null are dropped.
    /// </summary>
    public List<LoadedBSP> LoadPackagesForToolchain(LoadedToolchain tc)
    {
        return EnumerateDevicePackages(tc.Directory).Select(x => LoadEntryCached(tc, x.Id, x.Version)).WhereNotNull().ToList();
    }

    static string GetToolkitVersion(string toolchainDir)
    {
        return KeyValueSplitter.AfterLast(toolchainDir, ' ', "1.0");
    }

    /// <summary>
    /// Returns an empty list when the directory is missing. Every entry gets the same version,
    /// derived from the toolchain path.
    /// </summary>
    public static IEnumerable<IarPackageEntry> EnumerateDevicePackages(string toolchainDir)
    {
        Diagnostics2.Log.Info("Looking for IAR packages for " + toolchainDir + "...");
        var ret = new List<IarPackageEntry>();

        if (string.IsNullOrEmpty(toolchainDir) || !Directory.Exists(toolchainDir))
            return ret;

        string version = GetToolkitVersion(toolchainDir);
        foreach (var pkgDir in Directory.GetDirectories(toolchainDir))
        {
            string cfgRoot = Path.Combine(pkgDir, @"config\devices");
            if (!Directory.Exists(cfgRoot))
                continue;

            foreach (var mainPartitionDir in Directory.GetDirectories(cfgRoot))
                ret.Add(new IarPackageEntry(new IarPackageId(Path.GetFileName(pkgDir), Path.GetFileName(mainPartitionDir)), version, mainPartitionDir));
        }

        return ret;
    }

    /// <summary>
    /// The cache file is &lt;CacheRoot&gt;\IARDeviceCache\&lt;package&gt;\&lt;device&gt;.xml. It is
    /// reused only if both its engine version and its package version match; read errors are logged
    /// and treated as a miss.
    /// </summary>
    LoadedBSP LoadEntryCached(LoadedToolchain tc, IarPackageId family, string version)
    {
        string cacheDir = Path.Combine(AppHost.CacheRoot, @"IARDeviceCache\" + family.Package);
        string cachePath = Path.Combine(cacheDir, family.Device + ".xml");
        BoardSupportPackage bsp = null;

        try
        {
            if (File.Exists(cachePath))
            {
                bsp = XmlTools.LoadObject<BoardSupportPackage>(cachePath);
                if(bsp.MinimumEngineVersion != VisualGDBVersion.Constants.EngineVersion || bsp.PackageVersion != version)
                    bsp = null;
            }
        }
        catch (Exception ex)
        {
            Diagnostics2.Log.Error(ex, "Failed to load cached BSP for " + family);
        }

        if (bsp == null)
        {
            bsp = LoadEntry(tc, family, version);
            if (bsp != null)
            {
                if (!Directory.Exists(cacheDir))
                    Directory.CreateDirectory(cacheDir);

                XmlTools.SaveObject(bsp, cachePath);
            }
        }

        if (bsp == null)
            return null;

        // The config directory is recomputed from the live toolchain path rather than taken from
        // the cache.
        string cfgDir = NativePath.CombineAll(new string[] { tc.Directory, family.Package, @"config\devices", family.Device });
        return LoadedBSP.SynthesizeForToolchain(tc, cfgDir, bsp);
    }

    /// <summary>
    /// Returns null if the partition directory is absent. Menu files are found recursively, and a
    /// file that throws is logged and skipped.
    /// </summary>
    BoardSupportPackage LoadEntry(LoadedToolchain tc, IarPackageId family, string version)
    {
        var mcus = new List<MCU>();
        string pkgRoot = Path.Combine(tc.Directory, family.Package);
        string cfgRoot = Path.GetFullPath(Path.Combine(tc.Directory, family.Package, @"config\devices"));
        string mainPartitionDir = Path.Combine(cfgRoot, family.Device);

        if (!Directory.Exists(mainPartitionDir))
            return null;

        foreach (string file in Directory.GetFiles(mainPartitionDir, "*.menu", System.IO.SearchOption.AllDirectories))
        {
            string curDir = Path.GetDirectoryName(file);
            // Files come from mainPartitionDir, which is built on cfgRoot, so each curDir starts
            // with cfgRoot; e.g. "...\config\devices\A\B" gives "A\B".
            string hierarchicalPath = curDir.Substring(cfgRoot.Length).TrimStart('\\');
            try
            {
                var mcu = LoadMCU(file, curDir, pkgRoot, family.Package);
                if (mcu != null)
                {
                    mcu.HierarchicalPath = hierarchicalPath;
                    mcus.Add(mcu);
                }
            }
            catch (Exception ex)
            {
                Diagnostics2.Log.Error(ex, "failed to load " + file);
            }
        }

        return new BoardSupportPackage() { PackageID = family.ToString(), PackageVersion = version, MCUFamilies = new MCUFamily[] { }, SupportedMCUs = mcus.ToArray(), MinimumEngineVersion = VisualGDBVersion.Constants.EngineVersion };
    }
    
    /// <summary>
    /// LoadEntry passes each menu's own directory as mainPartitionDir and the package root as
    /// toolchainDir. The tag node gives the ID, and the data node gives the device file path with
    /// $CUR_DIR$ expanded.
    /// </summary>
    MCU LoadMCU(string packageConfigFile, string mainPartitionDir, string toolchainDir, string supportPackage)
    {
        var doc = new XmlDocument();

        doc.Load(packageConfigFile);
        string id = doc.DocumentElement.SelectSingleNode("tag")?.InnerText;
        string file = doc.DocumentElement.SelectSingleNode("data")?.InnerText?.Replace("$CUR_DIR$", mainPartitionDir);

        if(doc.DocumentElement.SelectSingleNode("display")?.InnerText == "None")
            return null;

        // File.Exists returns false for null, so a menu without a data node also ends here.
        if (!File.Exists(file))
        {
            Diagnostics2.Log.Info("Missing " + file);
            return null;
        }

        MCU mcu = new MCU() { CompilationFlags = new ToolFlags(), ID = id };

        var cppFlags = new List<string>();

        string section = null;
        // A line starting with '[' sets the section, and later keys are looked up as
        // "section/key". A value that fails to parse is logged without stopping the scan.
        foreach (string originalLine in File.ReadAllLines(file))
        {
            string line = originalLine.Trim();
            if (line.StartsWith("["))
            {
                section = line.Trim('[', ']');
                continue;
            }

            var kv = KeyValueSplitter.SplitAtNearestSeparator(line, '=', null, null);
            if (kv.Key == null)
                continue;

            try { ParseConfigValue(mcu, cppFlags, section + "/" + kv.Key.Trim(), kv.Value.Trim(), toolchainDir, supportPackage); }
            catch (Exception ex) { Diagnostics2.Log.Error(ex, "failed to parse config for " + id); }
        }

        // The collected --cpu and --fpu flags are appended to COMMONFLAGS, separated by spaces.
        mcu.CompilationFlags.COMMONFLAGS = LoadedBSP.Combine(mcu.CompilationFlags.COMMONFLAGS, string.Join(" ", cppFlags.ToArray()), " ");
        return mcu;
    }

    /// <summary>
    /// Keys match exactly and case-sensitively, and all other keys are ignored. CHIP/name overrides
    /// the ID taken from the menu tag.
    /// </summary>
    void ParseConfigValue(MCU mcu, List<string> cppFlags, string key, string value, string toolchainDir, string supportPackage)
    {

        switch (key)
        {
            case "CHIP/name":
                mcu.ID = value;
                break;
            case "CHIP/fpu":
                string fpu = Rules?.FPUSubstitutionRules?.FirstOrDefault(x => x.DefinedValue == value)?.UsedValue ?? value;
                cppFlags.Add("--fpu=" + fpu);
                break;
            case "CORE/name":
                cppFlags.Add("--cpu=" + value);
                break;
            case "LINKER FILE/name":
                // The stored script path is tokenised, e.g. "$TOOLKIT_DIR$\config\x.icf" with
                // package "arm" gives "$$SYS:TOOLCHAIN_ROOT$$/arm/config/x.icf". The memory map,
                // however, is read from the real path under the package root.
                mcu.CompilationFlags.LinkerScript = value.Replace("$TOOLKIT_DIR$", "$$SYS:TOOLCHAIN_ROOT$$/" + supportPackage).Replace('\\', '/');
                LoadMemoryMapFromFile(mcu, value.Replace("$TOOLKIT_DIR$", toolchainDir));
                break;
            case "DDF FILE/name":
                // Any failure leaves MCUDefinitionFile unchanged.
                try { mcu.MCUDefinitionFile = LoadDebugDescriptionFile(toolchainDir, value, supportPackage); }
                catch { }
                break;
        }
    }

    /// <summary>
    /// MaxValue marks a bound as not yet seen. Start 0x1000 and End 0x1FFF give Size 0xFFF, and a
    /// range is kept only with both bounds set and a nonzero size.
    /// </summary>
    class MemoryRange
    {
        public UInt64 End = UInt64.MaxValue;
        public UInt64 Start = UInt64.MaxValue;
        public ulong Size => End - Start;
        public bool HasRange => End != UInt64.MaxValue && Start != UInt64.MaxValue && Size > 0;
    }

    void LoadMemoryMapFromFile(MCU mcu, string file)
    {
        if (!File.Exists(file))
            return;

        // Captures the region name, start/end and hex value from lines such as "define symbol
        // __ICFEDIT_region_RAM_start__ = 0x20000000;".
        Regex rx = new Regex(@"define[ \t]+symbol[ \t]+__ICFEDIT_region_([^ ]+)_(start|end)__[ \t]*=[ \t]*0x([0-9a-fA-F]+)[ \t]*;");
        var dict = new Dictionary<string, MemoryRange>();
        foreach (var line in File.ReadAllLines(file))
        {
            var m = rx.Match(line);
            if (m.Success)
            {
                var info = dict.GetOrInsertNew(m.Groups[1].Value);
                UInt64 value = UInt64.Parse(m.Groups[3].Value, NumberStyles.HexNumber);
                if (m.Groups[2].Value == "start")
                    info.Start = value;
                else
                    info.End = value;
            }
        }

        mcu.MemoryMap = new AdvancedMemoryMap
        {
            Memories = (from x in dict
                        where x.Value.HasRange
                        select new MCUMemory { Name = x.Key, Address = x.Value.Start, Size = x.Value.Size }).ToArray()
        };


        // A region whose name contains "RAM" counts as RAM, and one containing "ROM" or "FLASH"
        // counts as flash; a name can count as both. The base is set only while it still equals
        // UInt32.MaxValue, and sizes add up across all matching regions.
        foreach (var mem in mcu.MemoryMap.Memories)
        {
            if (mem.Name.Contains("RAM"))
            {
                if (mcu.RAMBase == UInt32.MaxValue)
                    mcu.RAMBase = (uint)mem.Address;

                mcu.RAMSize += (int)mem.Size;
            }

            if (mem.Name.Contains("ROM") || mem.Name.Contains("FLASH"))
            {
                if (mcu.FLASHBase == UInt32.MaxValue)
                    mcu.FLASHBase = (uint)mem.Address;

                mcu.FLASHSize += (int)mem.Size;
            }
        }
    }

    /// <summary>
    /// The file is read from &lt;root&gt;\config\debugger\&lt;id&gt;. Within [SfrInclude], the
    /// first case-insensitive "file" key whose path exists, resolved against the file's own
    /// directory, is returned. A path under the root is rewritten to the toolchain-root token form;
    /// otherwise it is returned as is.
    /// </summary>
    string LoadDebugDescriptionFile(string toolkitRoot, string id, string supportPackage)
    {
        string debuggerDescFile = Path.Combine(toolkitRoot, @"config\debugger\" + id);
        if (!File.Exists(debuggerDescFile))
            return null;

        string section = null;
        foreach (var line in File.ReadAllLines(debuggerDescFile))
        {
            string stripped = line.Trim();
            if (stripped.StartsWith("["))
                section = stripped.Trim('[', ']');
            else if (section == "SfrInclude")
            {
                var kv = KeyValueSplitter.SplitAtNearestSeparator(stripped, '=', null, null);

                if (kv.Key?.Trim()?.ToLower() == "file")
                {
                    string refPath = Path.Combine(Path.GetDirectoryName(debuggerDescFile), kv.Value.Trim());
                    if (File.Exists(refPath))
                    {
                        if (refPath.StartsWith(toolkitRoot, StringComparison.InvariantCultureIgnoreCase))
                            refPath = "$$SYS:TOOLCHAIN_ROOT$$/" + supportPackage + "/" + refPath.Substring(toolkitRoot.Length).TrimStart('\\').Replace('\\', '/');

                        return refPath;
                    }
                }

            }
        }

        return null;
    }

    /// <summary>
    /// Only ids that parse into both parts are loaded; the version is derived from the toolchain
    /// path, as in enumeration.
    /// </summary>
    public LoadedBSP LoadBspForId(LoadedToolchain tc, string deviceID)
    {
        var entry = IarPackageId.Parse(deviceID);
        if (!entry.IsValid)
            return null;

        return LoadEntryCached(tc, entry, GetToolkitVersion(tc.Directory));
    }

    public struct IarPackageId
    {
        public readonly string Package;
        public readonly string Device;

        const string Prefix = "IAR:";

        public bool IsValid => !string.IsNullOrEmpty(Device) && !string.IsNullOrEmpty(Package);

        public IarPackageId(string supportPackage, string name)
        {
            Package = supportPackage;
            Device = name;
        }

        public override string ToString()
        {
            return Prefix + Package + "/" + Device;
        }

        /// <summary>
        /// Ids need the "IAR:" prefix and may not contain "..", so parsed parts cannot step above
        /// directories when combined into paths. ToString with Package "arm" and Device "d" gives
        /// "IAR:arm/d", which is split back at '/'.
        /// </summary>
        public static IarPackageId Parse(string id)
        {
            if (!(id?.StartsWith(Prefix) == true))
                return new IarPackageId();

            id = id.Substring(Prefix.Length);
            if (id.Contains(".."))
                return new IarPackageId();

            var kv = KeyValueSplitter.SplitAtNearestSeparator(id, '/', null, null);

            return new IarPackageId(kv.Key, kv.Value);
        }
    }

    /// <summary>
    /// Directory holds the full path of the device partition directory.
    /// </summary>
    public struct IarPackageEntry
    {
        public readonly IarPackageId Id;
        public readonly string Version;
        public readonly string Directory;

        public IarPackageEntry(IarPackageId family, string version, string configPath)
        {
            Id = family;
            Version = version;
            Directory = configPath;
        }
    }
}

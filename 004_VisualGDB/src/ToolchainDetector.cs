/*
 * Builds a table of installed GCC toolchains, keyed by directory, by probing several sources in a
 * fixed order. It reads per-user and machine registry lists, then a third-party registry list,
 * then imported link folders, and finally profiles from an XML file of known locations. A source
 * is skipped when its directory is already in the table, so earlier sources win. Known-location
 * profiles walk registry paths with wildcards and run their auto-detection rules; a profile whose
 * ID is already loaded is not probed at all. For profiles that are full toolchain definitions, a
 * copy gets its GCC and GDB versions filled in from file names or from the registry path before
 * loading.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using System.Text.RegularExpressions;
using BSPEngine;
using MeldeTia.Tools;

internal class ToolchainDetector
{
    /// <summary>
    /// Reads the third-party toolchain key from the host. Each value name becomes the ToolchainID
    /// of the toolchain it loads, replacing whatever the loaded definition carried. A failure on
    /// one value is swallowed so the other values are still tried, and an error opening the key
    /// ends the lookup silently.
    /// </summary>
    void LookupUninstallKeys()
    {
        try
        {
            var uninstall = AppHost.OpenRegistryKey("ThirdPartyToolchains", false);
            if (uninstall == null)
                return;
            using (uninstall)
            foreach (string name in uninstall.GetValueNames())
            {
                try
                {
                    var src = new ToolchainSource.ThirdPartyRegistryKey(uninstall, name);
                    if (!src.IsValid)
                        continue;
                    if (LoadedToolchains.ContainsKey(src.Directory))
                        continue;
                    var t = LoadedToolchain.Load(src);
                    if (t != null)
                    {
                        t.Toolchain.ToolchainID = name;
                        LoadedToolchains[src.Directory] = t;
                    }
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Turns one registry string into a candidate directory. It strips PathDetectionKeyStrip
    /// trailing path levels, appends PathDetectionSuffix, and drops the candidate unless
    /// ValidityTestFile, when set, exists there. For example, "C:\Tools\gcc\bin\gcc.exe" with a
    /// strip of 2 becomes "C:\Tools\gcc". A null value, such as a missing registry value, is
    /// ignored.
    /// </summary>
    static void TrySource(RegistryKey key, ToolchainLoader profile, string value, List<ToolchainSource> outSources, string[] components)
    {
        if (value == null)
            return;
        for (int i = 0; i < profile.PathDetectionKeyStrip; i++)
            value = Path.GetDirectoryName(value);
        if (!string.IsNullOrEmpty(profile.PathDetectionSuffix))
            value = Path.Combine(value, profile.PathDetectionSuffix);

        if (profile.ValidityTestFile != null && !File.Exists(Path.Combine(value, profile.ValidityTestFile)))
            return;
        // Trailing backslashes are removed so one folder written with or without a final separator
        // gives a single directory key. The components passed along are the parts of the full key
        // name, which the constructor later reads for $$REGPATH versions.
        outSources.Add(new ToolchainSource.AutoDetected(value.TrimEnd('\\'), components, key.ToString()));
    }

    /// <summary>
    /// Walks the split PathDetectionKey one component at a time. Every component but the last names
    /// a subkey, and the last names the value that holds the path. Components containing '*' or '?'
    /// are matched as wildcards against all subkey or value names, so one pattern such as
    /// "SOFTWARE\Vendor\*\InstallDir" can yield several sources. Any exception abandons the rest of
    /// this key's branch without logging.
    /// </summary>
    static void LoadToolchainsFromKey(RegistryKey key, ToolchainLoader profile, string[] components, int componentIndex, List<ToolchainSource> outSources)
    {
        if (key == null)
            return;
        try
        {
            string c = components[componentIndex];
            if (componentIndex == components.Length - 1)
            {
                if (c.IndexOfAny(new char[] { '*', '?' }) == -1)
                    TrySource(key, profile, key.GetValue(c == "@" ? null : c) as string, outSources, key.ToString().Split('\\'));
                else
                {
                    var re = WildcardHelper.WildcardToRegex(c, true);
                    foreach (var valueName in key.GetValueNames())
                        if (re.IsMatch(valueName))
                            TrySource(key, profile, key.GetValue(valueName) as string, outSources, key.ToString().Split('\\'));
                }
                return;
            }
            else
            {
                // Each opened subkey is disposed once its whole subtree has been searched.
                if (c.IndexOfAny(new char[] { '*', '?' }) == -1)
                    using (var subkey = key.OpenSubKey(c))
                        LoadToolchainsFromKey(subkey, profile, components, componentIndex + 1, outSources);
                else
                {
                    var re = WildcardHelper.WildcardToRegex(c, true);
                    foreach (var subkeyName in key.GetSubKeyNames())
                        if (re.IsMatch(subkeyName))
                            using (var subkey = key.OpenSubKey(subkeyName))
                                LoadToolchainsFromKey(subkey, profile, components, componentIndex + 1, outSources);
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Collects candidate directories for one known-location profile. The registry path is tried
    /// under the current user, then the local machine, then the machine's other registry view;
    /// after that, each auto-detection rule adds its paths. Duplicates are removed keeping the
    /// first occurrence, so earlier sources keep their source object.
    /// </summary>
    static ToolchainSource[] FindToolchainPathSources(ToolchainLoader t)
    {
        var rv = new List<ToolchainSource>();
        if (t != null && t.PathDetectionKey != null)
        {
            var components = t.PathDetectionKey.Split('\\');
            try
            {
                LoadToolchainsFromKey(Microsoft.Win32.Registry.CurrentUser, t, components, 0, rv);
                LoadToolchainsFromKey(Microsoft.Win32.Registry.LocalMachine, t, components, 0, rv);
            }
            catch (Exception ex)
            {
                Diagnostics2.Log.Error(ex, "failed to lookup the " + t?.ToolchainID + " toolchain");
            }
            try
            {
                RegistryKey KeyToOpen = null;
                string[] components2 = components;
                // A 32-bit process asks the host for the 64-bit machine view. A 64-bit process
                // reaches the 32-bit view by inserting WOW6432Node after a leading SOFTWARE, so
                // "SOFTWARE\A\B" becomes "SOFTWARE\WOW6432Node\A\B". In a 64-bit process, paths
                // that do not start with SOFTWARE get no second view.
                if (IntPtr.Size == 4)
                    KeyToOpen = AppHost.GetLocalMachine64Key();
                else if (components.Length > 0 && components[0].ToUpper() == "SOFTWARE")
                {
                    components2 = components.Take(1).AppendSlow("WOW6432Node").Concat(components.Skip(1)).ToArray();
                    KeyToOpen = Microsoft.Win32.Registry.LocalMachine;
                }
                if (KeyToOpen != null)
                    LoadToolchainsFromKey(KeyToOpen, t, components2, 0, rv);
            }
            catch (Exception ex)
            {
                Diagnostics2.Log.Error(ex, "failed to lookup the " + t?.ToolchainID + " toolchain");
            }
        }
        // An error from one rule is logged, and the next rule is still tried.
        foreach (var rule in t.AutoDetectionRules.EnsureNotNull())
            try
            {
                foreach (var path in rule.Detect())
                    rv.Add(new ToolchainSource.AutoDetectedAdvanced(path, rule));
            }
            catch (Exception ex)
            {
                Diagnostics2.Log.Error(ex, "failed to lookup the " + t?.ToolchainID + " toolchain");
            }
        return rv.Distinct(new DirectoryComparer()).ToArray();
    }

    /// <summary>
    /// Compares directories with ordinal, case-sensitive string equality, unlike the
    /// case-insensitive table and FoundSources set. Two paths that differ only in case therefore
    /// both pass this step, and the later set drops the second one.
    /// </summary>
    private class DirectoryComparer : IEqualityComparer<ToolchainSource>
    {
        public bool Equals(ToolchainSource x, ToolchainSource y)
        {
            return x.Directory.Equals(y.Directory);
        }

        public int GetHashCode(ToolchainSource obj)
        {
            return obj.Directory.GetHashCode();
        }
    }

    /// <summary>
    /// Reads the toolchain list under SOFTWARE, or under its WOW6432Node view, of the given hive.
    /// The value name's prefix decides the toolchain type, and values with any other prefix are
    /// ignored.
    /// </summary>
    void LookupCustomKeys(RegistryKey key, bool isWOW6432 = false)
    {
        try
        {
            var tk = key.OpenSubKey("SOFTWARE\\" + (isWOW6432 ? "WOW6432Node\\" : "") + "Dravidor\\GNUToolchains", false);
            if (tk == null)
                return;

            using (tk)
            foreach (string name in tk.GetValueNames())
            {
                ToolchainType toolchainType;
                if (name.StartsWith("SysGCC-"))
                    toolchainType = ToolchainType.Embedded;
                else if (name.StartsWith("SysLinGCC-"))
                    toolchainType = ToolchainType.Linux;
                else if (name.StartsWith("SysWinGCC-"))
                    toolchainType = ToolchainType.Windows;
                else
                    continue;

                var src = new ToolchainSource.RegistryKey(tk, name);
                if (!src.IsValid)
                    continue;
                if (LoadedToolchains.ContainsKey(src.Directory))
                    continue;
                try
                {
                    var t = LoadedToolchain.Load(src);
                    if (t != null)
                    {
                        // The prefix type replaces the loaded type only when the definition left
                        // it Unknown. The exception is the Linux prefix, which always wins.
                        if (t.Toolchain.ToolchainType == ToolchainType.Unknown || toolchainType == ToolchainType.Linux)
                            t.Toolchain.ToolchainType = toolchainType;
                        LoadedToolchains[src.Directory] = t;
                        Diagnostics2.Log.Info($"Loaded a {t.Toolchain.ToolchainType} toolchain in {src.Directory} from registry ({tk}\\{name})");
                    }
                }
                catch { }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// The toolchains that the user imported (ManagedToolchain.CreateLinkUnderLocalAppData): each
    /// link folder names the toolchain's directory, and holds its definition when that directory
    /// could not take it.
    /// </summary>
    void LookupLinkedToolchains()
    {
        try
        {
            string root = VisualGDB.Backend.NewToolchainEngine.ManagedToolchain.LinkDirectory;
            if (!System.IO.Directory.Exists(root))
                return;
            foreach (var linkDir in System.IO.Directory.GetDirectories(root))
            {
                try
                {
                    string linkFile = Path.Combine(linkDir, VisualGDB.Backend.NewToolchainEngine.ManagedToolchain.LinkFileName);
                    if (!File.Exists(linkFile))
                        continue;
                    // The link file's trimmed text is the toolchain directory.
                    var src = new ToolchainSource.Imported(File.ReadAllText(linkFile).Trim());
                    if (!src.IsValid || LoadedToolchains.ContainsKey(src.Directory))
                        continue;
                    string definitionFile = Path.Combine(linkDir, LoadedToolchain.DefinitionFileName);
                    // A definition file stored in the link folder is deserialized and used in
                    // place of a definition loaded from the toolchain directory itself.
                    var t = File.Exists(definitionFile) ? new LoadedToolchain(src, XmlTools.LoadObject<Toolchain>(definitionFile), false) : LoadedToolchain.Load(src);
                    if (t != null)
                        LoadedToolchains[src.Directory] = t;
                }
                catch (Exception ex)
                {
                    Diagnostics2.Log.Error(ex, "failed to load the toolchain linked in " + linkDir);
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Maps each toolchain directory to its loaded toolchain, comparing keys case-insensitively.
    /// Every lookup checks this table before loading, so the first source to claim a directory
    /// keeps it.
    /// </summary>
    public Dictionary<string, LoadedToolchain> LoadedToolchains = new Dictionary<string, LoadedToolchain>(StringComparer.InvariantCultureIgnoreCase);

    public ToolchainDetector(string knownLocationsFile)
    {
        HashSet<string> FoundSources = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
        Dictionary<string, bool> ToolchainsToLoad = new Dictionary<string, bool>();

        // The order of these calls sets precedence: current user first, then local machine, then
        // the 32-bit view (only in a 64-bit process), then the third-party list, then linked
        // toolchains.
        LookupCustomKeys(Microsoft.Win32.Registry.CurrentUser, false);
        LookupCustomKeys(Microsoft.Win32.Registry.LocalMachine, false);

        if (IntPtr.Size == 8)
            LookupCustomKeys(Microsoft.Win32.Registry.LocalMachine, true);

        LookupUninstallKeys();
        LookupLinkedToolchains();

        // Any profile below whose ID is already loaded here is skipped entirely. FoundSources is
        // seeded with the loaded directories so that known locations cannot load a second
        // toolchain into any of them.
        foreach (var t in LoadedToolchains.Values)
            if (t?.Toolchain?.ToolchainID != null)
                ToolchainsToLoad[t.Toolchain.ToolchainID] = true;
        FoundSources.UnionWith(LoadedToolchains.Keys);

        if (knownLocationsFile != null)
        {
            try
            {
                var knownToolchains = XmlTools.LoadObject<ToolchainLoader[]>(knownLocationsFile);
                // These regexes capture the version from executable names; for example,
                // "arm-none-eabi-gcc-10.3.1.exe" gives "10.3.1". When several files match, the
                // last one listed wins.
                var dis = new Regex(".*gcc-([0-9\\.]+).exe$");
                var dis2 = new Regex(".*gdb-([0-9\\.]+).exe$");
                foreach (var f in knownToolchains)
                {
                    if (f.ToolchainID != null && ToolchainsToLoad.ContainsKey(f.ToolchainID))
                        continue;
                    foreach (var src in FindToolchainPathSources(f).EnsureNotNull())
                    {
                        if (src?.IsValid != true)
                            continue;
                        // FoundSources also rejects a directory that an earlier profile in this
                        // loop already found.
                        if (!FoundSources.Add(src.Directory))
                            continue;
                        var customTarget = f as Toolchain;
                        if (customTarget != null)
                        {
                            // The profile is copied so that versions found in one directory are
                            // not carried into the shared profile used for the next source.
                            customTarget = customTarget.ShallowClone();
                            try
                            {
                                // The binary directory is listed first, even for $$REGPATH
                                // versions. If that directory is missing, version detection is
                                // skipped (and logged), but loading still goes ahead with the
                                // unchanged copy.
                                var paths = System.IO.Directory.GetFiles(Path.Combine(src.Directory, customTarget.BinaryDirectory));
                                if (customTarget.GCCVersion.StartsWith("$$REGPATH:"))
                                {
                                    int skip;
                                    // A GCCVersion of "$$REGPATH:-N$$" takes the Nth component
                                    // from the end of the registry key path the directory came
                                    // from. For key "HKEY_LOCAL_MACHINE\SOFTWARE\Tools\9.2.1" (4
                                    // components) and N = 1, index 3 gives "9.2.1". If TryGet
                                    // yields null, the version becomes "unknown". A non-negative
                                    // or unparsable N leaves the placeholder as it is, and so do
                                    // sources not found through the registry.
                                    if(int.TryParse(customTarget.GCCVersion.Substring("$$REGPATH:".Length).Trim('$'), out skip) && skip < 0)
                                    {
                                        var ad = src as ToolchainSource.AutoDetected;
                                        if (ad != null && ad.RegistryPathComponents != null)
                                            customTarget.GCCVersion = ad.RegistryPathComponents.TryGet(ad.RegistryPathComponents.Length + skip) ?? "unknown";
                                    }
                                }
                                else
                                    foreach (var file in paths)
                                    {
                                        Match m = dis.Match(file);
                                        if (m.Success)
                                            customTarget.GCCVersion = m.Groups[1].Value;
                                        else if ((m = dis2.Match(file)).Success)
                                            customTarget.GDBVersion = m.Groups[1].Value;
                                    }
                            }
                            catch (Exception ex)
                            {
                                Diagnostics2.Log.Error(ex, "failed to detect GCC version for " + src.Directory);
                            }
                        }
                        LoadedToolchain t;
                        try
                        {
                            // customTarget is null for profiles that are not full toolchain
                            // definitions, which leaves Load to build the definition itself.
                            t = LoadedToolchain.Load(src, customTarget);
                        }
                        catch (Exception ex)
                        {
                            Diagnostics2.Log.Error(ex, "failed to load a toolchain from " + src.Directory);
                            continue;
                        }
                        if (t != null)
                        {
                            Diagnostics2.Log.Info("Found a " + f.ToolchainName + " toolchain in " + src.Directory);
                            LoadedToolchains[src.Directory] = t;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Diagnostics2.Log.Error(ex, "failed to load known toolchain locations");
            }
        }
    }
}

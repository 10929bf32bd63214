/*
 * Keeps a cached list of installed Arduino board platforms drawn from an ArduinoCore and turns
 * them into package items, download plans and outdated-version reports. ApplyPackageIndexes and
 * LoadIndexes refresh the core's indexes and then rebuild the cache with UpdateCachedPackageItems,
 * so PackageItems reflects whatever was last loaded. Installed platforms are grouped by packager
 * and name with the version left out, then sorted newest first. Each item is told the newest
 * version in its group, which decides whether it shows an update or counts as an old version.
 * GetPackageActions on an item calls back into the recursive FillZippedTools pair to collect
 * downloads for a platform and the tools it depends on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VisualGDB;
using VisualGDB.Backend.Arduino;
using VisualGDB.Dialogs;
using VisualGDB.ExternalProjectSubsystems.Embedded.Arduino;
using VisualGDB.Backend.IUP;
using VisualGDB.Backend.Arduino.PackageService;
using MeldeTia.Tools;
using VisualGDB.Interfaces.Plugins;
using VisualGDB.Backend.Packages;
using System.Windows.Input;
using VisualGDB.Backend.Arduino.ArduinoPackageTypes;
using KeyValue = GalleRio.KeyValue;
using SideBySideInstallationContext = GalleRio.SideBySideInstallationContext;


class ArduinoPackageProvider : PMUIBase
{
    ArduinoCore m_Core;
    /// <summary>
    /// Set by the first ApplyPackageIndexes call, so that call always loads indexes even when only
    /// ignored changes are reported.
    /// </summary>
    bool m_InitialWarningsIssued;

    /// <summary>
    /// One older installed version of a tool or platform, paired with the newest installed version
    /// of the same packager and name. GetOutdatedPackages produces these, and each starts checked.
    /// </summary>
    public class OutdatedPackage
    {
        public string Name { get; set; }
        public string Version { get; set; }
        public string Location { get; set; }
        public string NewestVersion { get; set; }
        public string NewestVersionLocation { get; set; }
        public string NameAndVersion { get { return Name + " " + Version; } }
        public string SupersededHint { get { return "Superseded by version " + NewestVersion + " in " + NewestVersionLocation; } }
        public override string ToString()
        {
            return Name + " " + Version + " in " + Location;
        }
        public bool IsChecked { get; set; } = true;
    }

    /// <summary>
    /// Reloads the core's indexes and rebuilds the cached items. GetOutdatedPackages calls this
    /// first so its report matches the refreshed state.
    /// </summary>
    public void LoadIndexes()
    {
        m_Core.ReloadIndexes(true);
        UpdateCachedPackageItems();
    }

    public OutdatedPackage[] GetOutdatedPackages()
    {
        LoadIndexes();
        List<OutdatedPackage> result = new List<OutdatedPackage>();

        // Grouping with a null version puts every version of a packager's tool in one group. After
        // the descending sort, index 0 is the newest, so the loop starting at 1 reports only older
        // versions. For installed versions 2.1, 1.9 and 1.5, this gives two entries, each
        // superseded by 2.1.
        foreach (var grouped in m_Core.InstalledTools.GroupBy(t => new PackageKey(t.Key.Packager, t.Key.Name, null)).OrderBy(t => t.Key.Name))
        {
            var kvp = grouped.ToArray().OrderByDescending(t => t.Key.Version, new VersionComparer(true)).ToArray();
            for (int i = 1; i < kvp.Length; i++)
            {
                string oldPath = kvp[i].Value;
                string newPath = m_Core.TryGetLocationForTool(kvp[0].Key);
                // An entry is added only when both the older and the newest version resolve to a
                // location.
                if (oldPath != null && newPath != null)
                    result.Add(new OutdatedPackage() { Name = kvp[i].Key.Name, Version = kvp[i].Key.Version, Location = oldPath, NewestVersion = kvp[0].Key.Version, NewestVersionLocation = newPath });
            }
        }

        foreach (var grouped in m_Core.InstalledPlatforms.GroupBy(t => new PackageKey(t.Key.Packager, t.Key.Name, null)).OrderBy(t => t.Key.Name))
        {
            // Platforms are sorted by the version in their platform data rather than by the key.
            // Both paths come from the core's location lookup.
            var kvp = grouped.ToArray().OrderByDescending(t => t.Value.version, new VersionComparer(true)).ToArray();
            for (int i = 1; i < kvp.Length; i++)
            {
                string oldPath = m_Core.TryGetLocationForTool(kvp[i].Key);
                string newPath = m_Core.TryGetLocationForTool(kvp[0].Key);
                if (oldPath != null && newPath != null)
                    result.Add(new OutdatedPackage() { Name = kvp[i].Value.name, Version = kvp[i].Value.version, Location = oldPath, NewestVersion = kvp[0].Value.version, NewestVersionLocation = newPath});
            }
        }

        return result.ToArray();
    }

    public ArduinoPackageProvider(ArduinoCore core, ITargetPackageManagerBackend backend = null) :base(backend)
    {
        m_Core = core;
    }

    public IEnumerable<IPackageItem> PackageItems => m_Packages.Cast<IPackageItem>();
    List<ArduinoPlatformItem> m_Packages = new List<ArduinoPlatformItem>();

    public class ArduinoPlatformItem : ObservableBase, IPackageItem, ICheckedPackage, IUpdatablePackageWithHiddenUpdates, VisualGDB.UI.ArduinoInstallableList.InstallableItem
    {
        public bool IsReadOnly => false;
        public readonly ArduinoPlatform platform, updatedPlatform;
        private bool m_Checked;
        private readonly ArduinoPackageProvider m_Parent;
        public readonly ExtendedErrorHandler ownerContext;
        public readonly string packager;
        readonly string m_UpdateVersion;
        bool m_SideBySide;
        readonly KeyValue[] m_ExtendedInfo;
        readonly string m_InstalledLocation;
        readonly ICommand m_Command;
        readonly bool m_IsOldVersion;

        public PackageKey Key => new PackageKey(packager, platform);

        /// <summary>
        /// Works out update state from the newest version in the item's group. An installed older
        /// version gets UpdateVersion only while the newest is not installed, and an uninstalled
        /// older version is flagged as old instead. When the versions match, neither is set. For
        /// example, installed 1.8.1 with newest 1.8.3 not installed yields UpdateVersion 1.8.3.
        /// </summary>
        public ArduinoPlatformItem(ArduinoPackageProvider parent, string packager, ArduinoPlatform platform, string installedLocation, ArduinoPlatform latestVersion, ExtendedErrorHandler errorHandler = null)
        {
            ownerContext = errorHandler;
            this.m_Parent = parent;
            this.packager = packager;
            this.platform = platform;
            m_InstalledLocation = installedLocation;
            updatedPlatform = latestVersion;
            m_Command = new CommandImpl(parent, this);
            if(latestVersion != null && latestVersion.version != platform?.version && latestVersion != null)
            {
                if(installedLocation != null)
                {
                    if (parent.m_Core.TryGetLocationForTool(new PackageKey(packager, latestVersion)) == null)
                        m_UpdateVersion = latestVersion.version;
                }
                else
                    m_IsOldVersion = true;
            }
        }

        public string Title => platform.name ?? "???";
        public string Details => $"Arduino Board Package with {platform.boards?.Length} board definitions";
        public string Version => platform.version;

        public string UpdateVersion => m_UpdateVersion;

        /// <summary>
        /// Asks the parent's OnHideUpdate callback. With no parent or no handler, the update is
        /// shown.
        /// </summary>
        public bool IsHiddenUpdate => m_Parent?.OnHideUpdate?.Invoke(this) ?? false;

        public string Location => m_InstalledLocation;
        public PackageItemType ItemType => PackageItemType.ArduinoPlatform;

        public PackageItemSubtype ItemSubType => PackageItemSubtype.None;

        public ICommand Command => m_Command;
        /// <summary>
        /// The version is left out, so every version of the same platform from one packager shares
        /// this ID.
        /// </summary>
        public string UniqueID => "arduino:" + packager + ":" + platform.name;
        public string PackagerAndArchitecture => packager + ":" + platform.architecture;

        public bool Checked
        {
            get => m_Checked;
            // Raises the change notification before telling the parent, so the parent's handler
            // sees the new value.
            set
            {
                m_Checked = value;
                OnPropertyChanged(nameof(Checked));
                m_Parent.OnCheckedChanged(this);
            }
        }

        public bool IsOldVersion => m_IsOldVersion;

        public bool SupportsMultiversioning => false;

        public bool EnableMultiversioning { get => m_SideBySide; set => m_SideBySide = value; }

        public SideBySideInstallationContext SideBySideContext => null;

        public KeyValue[] ExtendedInfo => m_ExtendedInfo;

        /// <summary>
        /// An installed item with a known newest version plans a download of that newest version,
        /// and any other item plans its own version. Passing true includes the platform itself even
        /// if that version is already installed, while installed dependencies are still skipped.
        /// </summary>
        public PackageDownload[] GetPackageActions()
        {
            // Every installation path is built under this directory, so nothing can be planned
            // without it.
            if (m_Parent.m_Core.ArduinoPackagesDirectory == null)
                throw new Exception("Not a single Arduino package directory is specified in Arduino settings.");

            List<PackageDownload> results = new List<PackageDownload>();
            if (Location != null && updatedPlatform != null)
                m_Parent.FillZippedTools(packager, updatedPlatform, results, true);
            else
                m_Parent.FillZippedTools(packager, platform, results, true);
            return results.ToArray();
        }
    }

    /// <summary>
    /// Walks depth-first, so dependencies are added before the platform that needs them. Each
    /// dependency is resolved and recursed into under its own packager. A dependency that resolves
    /// to neither a platform nor a tool is skipped.
    /// </summary>
    void FillZippedTools(string packager, ArduinoPlatform platform, List<PackageDownload> results, bool anyVersion = false)
    {
        foreach (var tdep in platform.toolsDependencies.EnsureNotNull())
        {
            var resolved = m_Core.ResolveTool(new PackageKey(tdep));
            if (resolved is ArduinoPlatform newPlatform)
                FillZippedTools(tdep.packager, newPlatform, results);
            else if (resolved is ArduinoTool tool)
                FillZippedTools(tdep.packager, tool, results);
        }
        // Recursive calls leave anyVersion false, so an already installed dependency platform adds
        // nothing for itself. Its own dependencies were already walked above.
        if (!anyVersion && m_Core.TryGetLocationForTool(new PackageKey(packager, platform)) != null)
            return;
        results.Add(new PackageDownload(new TrackablePackageActionSummary { PackageID = platform.name, PackageVersion = platform.version, PackageType = "ArduinoPlatform" })
        {
            // The layout is packages\<packager>\hardware\<architecture>\<version> under the
            // Arduino packages directory.
            InstallationPath = m_Core.ArduinoPackagesDirectory + @"\packages\" + packager + @"\hardware\" + platform.architecture + @"\" + platform.version,
            AcceptedChecksum = platform.name,
            DownloadURL = platform.url
        });
    }

    
    /// <summary>
    /// Adds a tool only when it has a download for the fixed host string below and is not installed
    /// yet. The anyVersion argument is not consulted.
    /// </summary>
    void FillZippedTools(string packager, ArduinoTool tool, List<PackageDownload> results, bool anyVersion = false)
    {
        var system = "i686-mingw32";
        var sys = tool.systems?.FirstOrDefault(x => x.host == system)?.url;
        if (sys == null)
            return;
        if (m_Core.TryGetLocationForTool(new PackageKey(packager, tool)) != null)
            return;
        results.Add(new PackageDownload(new TrackablePackageActionSummary { PackageType = "ArduinoTool", PackageID = tool.name, PackageVersion = tool.version })
        {
            InstallationPath = m_Core.ArduinoPackagesDirectory + @"\packages\" + packager + @"\tools\" + tool.name + @"\" + tool.version,
            AcceptedChecksum = tool.name,
            DownloadURL = sys
        });
    }

    /// <summary>
    /// Rebuilds the items from scratch. Every installed version becomes an item, and each item is
    /// given its group's newest platform. As a result, the newest item sees matching versions and
    /// gets no update flag.
    /// </summary>
    void UpdateCachedPackageItems()
    {
        m_Packages.Clear();
        foreach (var grouped in m_Core.InstalledPlatforms.GroupBy(t => new PackageKey(t.Key.Packager, t.Key.Name, null)).OrderBy(t => t.Key.Name))
        {
            var platforms = grouped.ToArray().OrderByDescending(t => t.Value.version, new VersionComparer(true)).ToArray();
            for (int i = 0; i < platforms.Length; i++)
            {
                var location = m_Core.TryGetLocationForTool(platforms[i].Key);
                m_Packages.Add(new ArduinoPlatformItem(this, platforms[i].Key.Packager, platforms[i].Value, location, platforms[0].Value));
            }

        }
    }

    /// <summary>
    /// After the first call, a call with onlyIgnoredChanges set does nothing. Null index paths from
    /// the manager are skipped. A failure on one index is logged and the remaining indexes still
    /// load, and the cache is rebuilt afterwards either way.
    /// </summary>
    public void ApplyPackageIndexes(string[] paths, bool onlyIgnoredChanges)
    {
        if(m_InitialWarningsIssued)
        {
            if (onlyIgnoredChanges)
                return;
        }
        else
            m_InitialWarningsIssued = true;

        using(var indexManager = new PackageIndexManager())
        {
            foreach (var path in indexManager.EnumerateIndexPaths(paths))
            {
                if (path == null)
                    continue;
                try
                {
                    m_Core.LoadIndex(path);
                }
                catch(Exception ex)
                {
                    Diagnostics2.Log.Error(ex, "failed to apply Arduino package index");
                }
            }
        }
        UpdateCachedPackageItems();
    }
}

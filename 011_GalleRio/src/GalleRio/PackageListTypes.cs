/*
 * Enumerations classifying packages by type and subtype, list filters, sources, list states,
 * commands and external tool vendors, plus the package item contract and an optional custom filter
 * hook used by the package list.
 */
using System;
using System.Windows.Input;

namespace GalleRio
{
    public enum PackageItemType
    {
        Any,
        Toolchain,
        DetectedToolchain,
        BSP,
        DebugPackage,
        FrameworkPackage,
        TestPackage,
        ArduinoPlatform,
        ArduinoLibrary,
        AuxiliaryToolPackage,
    }

    public enum PackageItemSubtype
    {
        None,
        Linux,
        Windows,
        Embedded,
    }

    public enum FixedPackageFilter
    {
        None,
        Updates,
        Toolchains,
        BSPs,
        EDPs,
        EFPs,
        TFPs,
        ArduinoLibraries,
        ArduinoPlatforms,
    }

    public enum PackageSourceType
    {
        Installed,
        Available,
        Update,
        Log,
        VendorTools,
    }

    public enum PackageListState
    {
        Normal,
        Empty,
        /// <summary>
        /// PackageItemCollection.State reports Loading while a load runs, even if items are
        /// present, and otherwise Empty or Normal by item count.
        /// </summary>
        Loading
    }

    public enum PackageCommand
    {
        Delete,
        Open,
        Relocate,
        ReloadOrUpdate,
        SkipUpdate,

        Invalid
    }

    public enum KnownExternalToolVendor
    {
        Unknown,
        Espressif,
        PicoSDK,
        NRFConnect,
    }

    public interface ICustomFilterablePackage
    {
        /// <summary>
        /// A null result lets PackageItemCollection fall back to its own case-insensitive text
        /// match over Details, Title and Version.
        /// </summary>
        bool? MatchesFilter (string filter);
    }
    public interface IPackageItem
    {
        string Title { get; }
        string Details { get; }
        string Version { get; }

        string UpdateVersion { get; }
        bool IsHiddenUpdate { get; }

        string Location { get; }
        PackageItemType ItemType { get; }
        PackageItemSubtype ItemSubType { get; }
        ICommand Command { get; }

        string UniqueID { get; }

        bool Checked { get; set; }

        bool IsOldVersion { get; }
        
        bool SupportsMultiversioning { get; }
        bool EnableMultiversioning { get; set; }
        SideBySideInstallationContext SideBySideContext { get; }

        /// <summary>
        /// Each entry is a key and value pair; KeyValue.IsURL tells whether the value starts with
        /// an http or https prefix.
        /// </summary>
        KeyValue[] ExtendedInfo { get; }
    }

}

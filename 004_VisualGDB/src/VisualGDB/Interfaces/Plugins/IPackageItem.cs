/*
 * Describes package-list entries: a package kind and OS subtype, display text, installed and
 * update versions, a command, checkbox state and side-by-side version settings.
 * ICustomFilterablePackage lets an entry decide its own text-filter match.
 */
using System;
using System.Windows.Input;
using GalleRio;

namespace VisualGDB.Interfaces.Plugins
{
    public enum PackageItemType
    {
        /// <summary>
        /// Any is declared first, so it takes value zero, the enum's default.
        /// </summary>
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
        KeyValue[] ExtendedInfo { get; }
    }

    public enum PackageItemSubtype
    {
        None,
        Linux,
        Windows,
        Embedded,
    }

    public interface ICustomFilterablePackage
    {
        /// <summary>
        /// The nullable result allows a third outcome besides match and no match.
        /// </summary>
        bool? MatchesFilter(string filter);
    }
}

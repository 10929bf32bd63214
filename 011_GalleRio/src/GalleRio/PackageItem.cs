/*
 * Holds one package entry's descriptive, version, update and selection state as plain settable
 * properties, plus a WPF command, to satisfy IPackageItem.
 */
using System;
using System.Windows;

namespace GalleRio
{
    public class PackageItem: IPackageItem
    {
        public string Title{get;set;}
        public string Details{get;set;}
        public string Version{get;set;}
        public string Location{get;set;}
        public PackageItemType ItemType{get;set;}
        public string UpdateVersion{get;set;}
        public bool IsHiddenUpdate{get;set;}
        public System.Windows.Input.ICommand Command{get;set;}
        public string UniqueID{get;set;}
        public PackageItemSubtype ItemSubType{get;set;}
        public bool Checked{get;set;}
        public bool IsOldVersion{get;set;}
        public bool SupportsMultiversioning{get;set;}
        public bool EnableMultiversioning{get;set;}

        /// <summary>
        /// Get-only with no initializer or constructor, so it stays null on every instance.
        /// </summary>
        public KeyValue[] ExtendedInfo{get;}

        /// <summary>
        /// Returns null on every read, so no side-by-side context is ever exposed.
        /// </summary>
        public SideBySideInstallationContext SideBySideContext{get{return null;}}
    }
}

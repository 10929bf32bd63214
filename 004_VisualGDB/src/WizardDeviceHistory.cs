/*
 * Keeps a history of which devices were used in the embedded project wizard, stored under one
 * registry key with one subkey per device. Each subkey is named from the sanitized package ID and
 * MCU ID. The constructor loads every subkey that has a parsable last-used time into an in-memory
 * map once. GetRecord answers from that map only, so later RecordUsage or RemoveRecord calls show
 * up only in a new instance. Registry errors are swallowed, leaving defaults or null.
 */
using System;
using System.Collections.Generic;
using BSPEngine;
using Microsoft.Win32;
using MeldeTia.Tools;
using VisualGDB.GUI.Portable.Embedded;
using VisualGDB.Wizard.Portable.Embedded;

public class WizardDeviceHistory : DeviceFavoriteStore
{
    const string LastUsedSetting = "LastUsedTime";
    const string SerialNumberSetting = "USBSerialNumber";
    const string LastActiveModeSetting = "LastActiveMode";
    const string WizardKey = @"Wizards\Embedded\FavoriteDevices";
    /// <summary>
    /// Keyed by subkey name; lookups hit only when GetRecord's sanitized ID matches the stored name
    /// exactly.
    /// </summary>
    readonly Dictionary<string, EmbeddedProjectWizardPreferences.HistoricalRecord> _historicalDeviceIDs = new Dictionary<string, EmbeddedProjectWizardPreferences.HistoricalRecord>();

    public void RecordUsage(LoadedBSP.ConfiguredMCU mcu, string usbSerialNumber)
    {
        try
        {
            using (var all = AppHost.OpenRegistryKey(WizardKey, true))
            {
                // For package "pkg" and MCU "X1" the raw name is "pkg-X1" before sanitizing.
                var id = NativePath.SanitizeName(mcu.BSP.BSP.PackageID + "-" + mcu.ExpandedMCU.ID, NativePath.SanitizeOptions.Default);
                using (var dev = all.CreateSubKey(id))
                {
                    // Stored as a FILETIME long so the constructor can turn it back into a
                    // DateTime with DateTime.FromFileTime.
                    dev.SetValue(LastUsedSetting, DateTime.Now.ToFileTime());
                    // SetValue does not accept null, so a missing serial is stored as an empty
                    // string.
                    dev.SetValue(SerialNumberSetting, usbSerialNumber ?? "");
                }
            }
        }
        catch
        {
        }
    }

    public WizardDeviceHistory()
    {
        try
        {
            using (var all = AppHost.OpenRegistryKey(WizardKey, true))
            {
                if (all == null)
                    return;
                foreach (var id in all.GetSubKeyNames())
                {
                    using (var entry = all.OpenSubKey(id))
                    {
                        if (entry != null)
                        {
                            var time = entry.GetValue(LastUsedSetting)?.ToString();
                            var serial = entry.GetValue(SerialNumberSetting)?.ToString();
                            long tm;
                            // Entries with a missing or non-numeric time are skipped, while a
                            // missing serial simply leaves InterfaceID null.
                            if (long.TryParse(time, out tm))
                                _historicalDeviceIDs[id] = new EmbeddedProjectWizardPreferences.HistoricalRecord { InterfaceID = serial, LastUsed = DateTime.FromFileTime(tm) };
                        }
                    }
                }
            }
        }
        catch
        {
        }
    }

    public MCUViewMode ViewMode
    {
        get
        {
            try
            {
                using (var all = AppHost.OpenRegistryKey(WizardKey, true))
                {
                    object value = all.GetValue(LastActiveModeSetting);
                    // A missing or non-integer value falls through to the DevicesByName default.
                    if (value is int)
                        return (MCUViewMode)(int)value;
                }
            }
            catch
            {
            }
            return MCUViewMode.DevicesByName;
        }
        set
        {
            try
            {
                using (var all = AppHost.OpenRegistryKey(WizardKey, true))
                    all.SetValue(LastActiveModeSetting, (int)value);
            }
            catch
            {
            }
        }
    }

    public EmbeddedProjectWizardPreferences.HistoricalRecord GetRecord(LoadedBSP.LoadedMCU mcu)
    {
        try
        {
            // A null mcu throws at mcu.ExpandedMCU, and the catch turns that into a null result.
            var id = NativePath.SanitizeName(mcu?.BSP?.BSP?.PackageID + "-" + mcu.ExpandedMCU.ID, NativePath.SanitizeOptions.Default);
            return _historicalDeviceIDs.GetOrDefault(id);
        }
        catch
        {
            return null;
        }
    }

    public void RemoveRecord(LoadedBSP.LoadedMCU mcu)
    {
        try
        {
            var id = NativePath.SanitizeName(mcu.BSP.BSP.PackageID + "-" + mcu.ExpandedMCU.ID, NativePath.SanitizeOptions.Default);
            // Only the registry subkey is deleted, and a missing subkey throws into the empty
            // catch.
            using (var all = AppHost.OpenRegistryKey(WizardKey, true))
                all.DeleteSubKey(id);
        }
        catch
        {
        }
    }
}

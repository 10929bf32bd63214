using System;
using BSPEngine;
using Microsoft.Win32;
using VisualGDB.GUI.Portable.Embedded;
using Xunit;

/// <summary>
/// The embedded wizard's device history (WizardDeviceHistory, the DeviceFavoriteStore of the device
/// page): a device that a project was made for is found again by the next run of the wizard with
/// the probe used, and the page opens with the list it was left on.
/// </summary>
public class EmbeddedWizardDeviceHistoryTests : IDisposable
{
	const string Key = @"Software\Dravidor\VisualGDB\Wizards\Embedded\FavoriteDevices";

	// The registry of Mono keeps key names in lower case (Windows keeps them as written), so the
	// devices here have lower-case IDs.
	public EmbeddedWizardDeviceHistoryTests() => Dispose();

	public void Dispose() => Registry.CurrentUser.DeleteSubKeyTree(Key, false);

	static LoadedBSP.ConfiguredMCU Device(string bspID, string mcuID)
	{
		var bsp = new LoadedBSP { BSP = new BoardSupportPackage { PackageID = bspID } };
		return new LoadedBSP.ConfiguredMCU(new LoadedBSP.LoadedMCU { BSP = bsp, ExpandedMCU = new MCU { ID = mcuID } }, null);
	}

	[Fact]
	public void UsedDeviceAndViewModeAreRememberedByTheNextWizardRun()
	{
		DeviceFavoriteStore store = new WizardDeviceHistory();
		Assert.Equal(MCUViewMode.DevicesByName, store.ViewMode);

		var used = Device("com.example.bsp.nrf5x", "nrf52832_xxaa");
		store.RecordUsage(used, "066DFF485550755187121723");
		store.RecordUsage(Device("com.example.bsp.nrf5x", "nrf52840_xxaa"), null);
		store.ViewMode = MCUViewMode.Favorites;

		DeviceFavoriteStore next = new WizardDeviceHistory();
		Assert.Equal(MCUViewMode.Favorites, next.ViewMode);
		var record = next.GetRecord(used.MCU);
		Assert.Equal("066DFF485550755187121723", record.InterfaceID);
		Assert.True((DateTime.Now - record.LastUsed).TotalMinutes < 5);
		Assert.Equal("", next.GetRecord(Device("com.example.bsp.nrf5x", "nrf52840_xxaa").MCU).InterfaceID);
		Assert.Null(next.GetRecord(Device("com.example.bsp.nrf5x", "nrf52810_xxaa").MCU));
	}
}

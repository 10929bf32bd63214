using System;
using System.IO;
using System.Linq;
using BSPEngine;
using MeldeTia.Tools;
using VisualGDB.Backend.Subsystems.Debugging;

/// <summary>
/// What the Android launcher keeps of one device (by serial number, ABI and Android SDK
/// version): the device's system binaries pulled once for gdb (app_process, the linker, libc) in
/// one local folder, and the results of testing toolchains against the device (DeviceData.xml
/// there).
/// </summary>
internal class DeviceCache
{
	const string DeviceDataFileName = "DeviceData.xml";

	public readonly string CacheDirectory;

	public DeviceCache(string serial, string abi, string sdkVersion)
	{
		CacheDirectory = Path.Combine(AppHost.DataDirectory, "AndroidDeviceCache", NativePath.SanitizeName(serial + "-" + abi + "-" + sdkVersion));
	}

	/// <summary>
	/// Pulls the device file into the cache folder (under its file name) unless it is there
	/// already; a failed pull throws and leaves no partial file behind.
	/// </summary>
	public void EnsureFileDownloaded(string devicePath, AdbClient adb)
	{
		string localPath = Path.Combine(CacheDirectory, Path.GetFileName(devicePath));
		if (File.Exists(localPath))
			return;

		Directory.CreateDirectory(CacheDirectory);
		try
		{
			adb.PullFile(devicePath, localPath);
		}
		catch
		{
			File.Delete(localPath);
			throw;
		}
		if (!File.Exists(localPath))
			throw new Exception("Failed to download " + devicePath + " from the device");
	}

	/// <summary>
	/// The recorded test of the toolchain on this device; an invalid record when it was never
	/// tested.
	/// </summary>
	public DeviceData.ToolchainRecord GetToolchainRecord(string toolchainName)
	{
		if (toolchainName == null)
			return default(DeviceData.ToolchainRecord);
		return LoadDeviceData().Toolchains.EnsureNotNull().FirstOrDefault(t => t.Valid && t.ToolchainName == toolchainName);
	}

	/// <summary>
	/// Records the test of a toolchain on this device (ToolchainTests), in place of an earlier
	/// record of the same toolchain.
	/// </summary>
	public void SaveToolchainRecord(DeviceData.ToolchainRecord record)
	{
		var data = LoadDeviceData();
		data.Toolchains = data.Toolchains.EnsureNotNull().Where(t => t.ToolchainName != record.ToolchainName).Concat(new[] { record }).ToArray();
		Directory.CreateDirectory(CacheDirectory);
		XmlTools.SaveObject(data, Path.Combine(CacheDirectory, DeviceDataFileName));
	}

	DeviceData LoadDeviceData()
	{
		string file = Path.Combine(CacheDirectory, DeviceDataFileName);
		if (!File.Exists(file))
			return new DeviceData();
		try
		{
			return XmlTools.LoadObject<DeviceData>(file) ?? new DeviceData();
		}
		catch (Exception ex)
		{
			Diagnostics2.Log.Error(ex, "Failed to read " + file);
			return new DeviceData();
		}
	}

	/// <summary>
	/// The toolchain tests recorded for the device.
	/// </summary>
	public class DeviceData
	{
		public ToolchainRecord[] Toolchains;

		/// <summary>
		/// How one toolchain's test project built and debugged on the device, and the linker
		/// breakpoint workaround the test found to work.
		/// </summary>
		public struct ToolchainRecord
		{
			public bool Valid;
			public string ToolchainName;
			public AndroidDebugSubsystemSettings.LinkerWorkaroundMode SuggestedWorkaroundMode;
			public bool RequiresRunAsFix;
			public string BuildLog;
			public string DebugLog;
		}
	}
}

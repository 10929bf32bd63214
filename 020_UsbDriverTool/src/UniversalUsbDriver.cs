/*
 * Installs a USB driver template, described by a driver.xml file in a folder next to the
 * executable, for one chosen device. For a template driver, DoInstallForDevice first force-removes
 * older store packages tagged with this driver's ID. PrepareAndCopyDriverToDriverCache then copies
 * the template to a fresh temp folder, fills in the placeholders in the primary INF, prepends the
 * ID tag, optionally signs a generated catalog and registers the package with SetupCopyOEMInf. A
 * fixed driver is registered straight from its source folder. The install step then polls the
 * device's compatible drivers for up to 30 seconds until one from the expected provider appears,
 * and installs that one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Windows.Forms;
using System.Xml.Serialization;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace UsbDriverTool{
    public class UniversalUsbDriver
    {
		[XmlIgnore]
		public string SourceDirectory;

		public string UniversalDriverName;
		public string PrimaryInfFile;
		public string UniqueDriverId;
		public FixedDriverInfo FixedDriver;

		/// <summary>
		/// Every entry in the deserialized array gets this folder as its SourceDirectory, which is
		/// what later copies and INF paths resolve against. A missing or malformed driver.xml
		/// throws to the caller.
		/// </summary>
		public static void Load(string directory, List<UniversalUsbDriver> allDrivers)
		{
			var ser = new XmlSerializer(typeof(UniversalUsbDriver[]));
			using (var fs = File.Open(Path.Combine(directory, "driver.xml"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				foreach (var drv in (UniversalUsbDriver[])ser.Deserialize(fs))
				{
					drv.SourceDirectory = directory;
					allDrivers.Add(drv);
				}
			}
		}

		/// <summary>
		/// Written as the first line of each generated primary INF. The leading ';' makes it an INF
		/// comment, and CleanupUnusedInfFiles later finds packages by this exact text.
		/// </summary>
		private const string UniversalDriverIdPrefix = "; com.dravidor.UsbDriverTool Universal Driver ID: ";
		public const string UniversalDriverSuffix = "(Powered by UsbDriverTool)";
		public const string TemporaryCertificateSubject = "UsbDriverToolTemporaryCertificate";


		[XmlIgnore]
		public static bool SignDriversUsingTemporaryCertificate {
			// Signing is on unless the value exists as an integer equal to 0. A missing key, a
			// missing value or any other type all count as enabled.
			get {
				using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Dravidor\UsbDriverTool"))
				if (key != null)
				{
					var val = key.GetValue("SignGeneratedDrivers");
					if (val is int && (int)val == 0)
						return false;
				}
				return true;
			}
			set {
				// CreateSubKey opens the key, or creates it if it is absent, so the setter works
				// on a fresh profile.
				using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Dravidor\UsbDriverTool"))
					key.SetValue("SignGeneratedDrivers", value ? 1 : 0);
			}
		}

		/// <summary>
		/// Substituted as the INF provider name, so DoInstallForDevice can recognise the registered
		/// driver by comparing ProviderName against this text.
		/// </summary>
		[XmlIgnore]
		public string ManufacturerName => this.UniversalDriverName + " " + UniversalDriverSuffix;

        public string PrepareAndCopyDriverToDriverCache(string windowsHardwareId, string userFriendlyDeviceName, IntPtr parentWindowHandle)
		{
			string newDir = null;
			if (string.IsNullOrEmpty(userFriendlyDeviceName))
				userFriendlyDeviceName = "USB device";

			// Picks the first UsbDriverTool_0000 to UsbDriverTool_9999 folder that does not exist
			// yet. If all of them exist, newDir is left at _9999 and that folder is reused.
			for (int i=0;i<10000;i++)
			{
				newDir = Path.Combine(Path.GetTempPath(), string.Format("UsbDriverTool_{0:d4}", i));
				if (Directory.Exists(newDir)) //We try to avoid other installations in progress.
					continue;
				else
					break;
			}
			Directory.CreateDirectory(newDir);
			var replaceDictionary = new Dictionary<string, string>();
			replaceDictionary["$$HARDWARE_ID$$"] = windowsHardwareId;
			replaceDictionary["$$DEVICE_GUID$$"] = "{" + Guid.NewGuid().ToString() + "}";
			var today = DateTime.Today;
			// Month and day are zero-padded, so month 3 and day 5 give "03/05/" followed by the
			// four-digit year.
			replaceDictionary["$$TODAY_DATE$$"] = string.Format("{0:d2}/{1:d2}/{2:d4}", today.Month, today.Day, today.Year);

			string deviceName = userFriendlyDeviceName;
			// The search starts at index 1, so a name that begins with '(' is not cut to an empty
			// string. For example, "Widget Board (COM3)" becomes "Widget Board", and then "Widget
			// Board (MyDriver)".
			int cpos = deviceName.IndexOf('(', 1);	//Avoid giving an empty device name
			if (cpos != -1)
				deviceName = deviceName.Substring(0, cpos).TrimEnd();

			replaceDictionary["$$DEVICE_NAME$$"] = deviceName + " (" + UniversalDriverName + ")";
			replaceDictionary["$$PROVIDER_NAME$$"] = ManufacturerName;

			CopyDirectoryRecursiveAndExpandInfFiles(SourceDirectory, newDir, replaceDictionary);

			// A signing failure is only reported in a message box. The unsigned package is still
			// registered below.
			if (SignDriversUsingTemporaryCertificate && !string.IsNullOrEmpty(this.PrimaryInfFile))
				try
				{
					CertificateHelper.InstallTemporaryCertificateAndSignFile(CatalogFile.GenerateCatalogFileForInfFile(Path.Combine(newDir, PrimaryInfFile), windowsHardwareId), UniversalUsbDriver.TemporaryCertificateSubject);
				}
				catch (Exception ex)
				{
					MessageBox.Show(ex.Message, "Failed signing the driver", MessageBoxButtons.OK, MessageBoxIcon.Error);
				}

			// Registers the expanded INF in the driver store and throws with the last Win32 error
			// if that fails. The returned folder stays in the temp directory.
			if (!DeviceInformationSet.SetupCopyOEMInf(Path.Combine(newDir, this.PrimaryInfFile), newDir, DeviceInformationSet.OemSourceMediaType.SPOST_PATH, DeviceInformationSet.OemCopyStyle.Default, null, 0, IntPtr.Zero, null))
				throw new LastWin32ErrorException("Cannot update driver for the device.");
			return newDir;
		}

		/// <summary>
		/// Rebuilds the tree under the destination. INF files other than PrimaryInfFile are not
		/// copied at all. The primary INF is rewritten rather than copied, and every other file is
		/// copied with overwrite.
		/// </summary>
		protected void CopyDirectoryRecursiveAndExpandInfFiles(string sourceDirectory, string destinationDirectory, Dictionary<string, string> variableDictionary)
		{
			// Trailing separators are trimmed so that Substring(Length + 1) below cuts exactly the
			// separator between the folder and the entry name.
			sourceDirectory = sourceDirectory.TrimEnd('/', '\\');
			destinationDirectory = destinationDirectory.TrimEnd('/', '\\');

			foreach (var file in Directory.GetFiles(sourceDirectory))
			{
				string relativeFile = file.Substring(sourceDirectory.Length + 1);
				string destinationFile = Path.Combine(destinationDirectory, relativeFile);
				if (Path.GetExtension(destinationFile).ToLower() == ".inf")
				{
					if (string.Compare(Path.GetFileName(destinationFile), PrimaryInfFile, true) == 0)
					{
						var lines = new List<string>(File.ReadAllLines(file));
						for (int i = 0; i < lines.Count; i++)
						{
							// Only lines that contain "$$" go through the replacements. Each key
							// is replaced everywhere it occurs on that line.
							if (lines[i].Contains("$$"))
								foreach (var replaceItem in variableDictionary)
									lines[i] = lines[i].Replace(replaceItem.Key, replaceItem.Value);
						}
						// Inserted after substitution, so the tag carries the literal
						// UniqueDriverId.
						lines.Insert(0, UniversalUsbDriver.UniversalDriverIdPrefix + this.UniqueDriverId);
						File.WriteAllLines(destinationFile, lines.ToArray());
					}
					continue;
				}

				File.Copy(file, destinationFile, true);
			}

			foreach (var directory in Directory.GetDirectories(sourceDirectory))
			{
				string relativeDirectory = directory.Substring(sourceDirectory.Length + 1);
				string destinationSubdirectory = Path.Combine(destinationDirectory, relativeDirectory);
				if (!Directory.Exists(destinationSubdirectory))
					Directory.CreateDirectory(destinationSubdirectory);
				CopyDirectoryRecursiveAndExpandInfFiles(directory, destinationSubdirectory, variableDictionary);
			}
		}

		/// <summary>
		/// Returns the first compatible driver whose MfgName equals ManufacturerName. If there is
		/// none, it returns false with an empty struct.
		/// </summary>
		private bool FindThisDriverForDevice(DeviceInformationSet deviceSet, DeviceInformationSet.DeviceInfo deviceInfo, out DeviceInformationSet.SP_DRVINFO_DATA driverInfo)
		{
			foreach (var drv in deviceSet.GetCompatibleDrivers(deviceInfo))
				if (drv.MfgName == this.ManufacturerName)
				{
					driverInfo = drv;
					return true;
				}

			driverInfo = new DeviceInformationSet.SP_DRVINFO_DATA();
			return false;
		}

		//The Windows OS will always pick one of the existing legacy drivers available in the driver store in case multiple drivers are suitable for a specific device.
		//We need to remove all such drivers forcibly.
		public static void CleanupUnusedInfFiles(string driverId = null)
		{
			// The INF folder is derived as the parent of the system directory plus "inf", and only
			// oem*.inf store copies are scanned. Each file is judged by its first line that starts
			// with the prefix. With a null driverId every tagged INF is removed. Otherwise only an
			// exact, case-sensitive match of the trimmed ID is removed.
			try
			{
				foreach (var infFile in Directory.GetFiles(Path.Combine(Path.GetDirectoryName(Environment.SystemDirectory), "inf"), "oem*.inf"))
				{
					try
					{
						bool found = false;
						foreach (var line in File.ReadAllLines(infFile))
						{
							if (line.StartsWith(UniversalDriverIdPrefix))
							{
								if (driverId != null && string.Compare(line.Substring(UniversalDriverIdPrefix.Length).Trim(), driverId) != 0)
									break;	//Part of another driver set
								found = true;
								break;
							}
						}

						if (!found)
							continue;

						// SUOI_FORCEDELETE removes the package even while a device is using it.
						// The return value is not checked.
						DeviceInformationSet.SetupUninstallOEMInf(Path.GetFileName(infFile), DeviceInformationSet.SetupUOInfFlags.SUOI_FORCEDELETE, default(IntPtr));
					}
					catch  //The INF file might be locked
					{ }
				}
			}
			catch { }
		}


		/// <summary>
		/// Looks in a "drivers" folder beside the executable, or in the executable's own folder if
		/// that is absent. A subfolder without a loadable driver.xml is skipped silently.
		/// </summary>
		public static void LoadFromDriversSubdirectory(List<UniversalUsbDriver> universalDrivers)
		{
			string ownFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			string ownDriverFolder = Path.Combine(ownFolder, "drivers");

			if (!Directory.Exists(ownDriverFolder))
				ownDriverFolder = ownFolder;

			foreach (var dir in Directory.GetDirectories(ownDriverFolder))
			{
				try
				{
					Load(dir, universalDrivers);
				}
				catch { }
			}
		}

		public void DoInstallForDevice(DeviceRecord deviceEntry)
		{
			IntPtr parentWindow = IntPtr.Zero;
			try
			{
				// Reading Handle can throw, for example when the form is being disposed, so
				// failures leave the owner window as zero.
				var form = Form.ActiveForm;
				if (form != null)
					parentWindow = form.Handle;
			}
			catch { }

			var devSet = new DeviceInformationSet();
			
			string deviceId = deviceEntry.Device.DeviceID;

			try
			{
				var deviceInfo = devSet.TryLookupDeviceById(deviceId);
				if (deviceInfo == null)
					throw new Exception($"Cannot find {deviceId}. Please unplug the device and plug it back.");

				// Runs before the new package is registered, with this driver's ID, so only older
				// packages of this driver set are removed and Windows cannot prefer one of them.
				CleanupUnusedInfFiles(this.UniqueDriverId);

				if (FixedDriver != null)
				{
					// A fixed driver is registered unchanged from its source folder, with no
					// placeholder expansion, ID tag or signing.
					if (!DeviceInformationSet.SetupCopyOEMInf(Path.Combine(this.SourceDirectory, PrimaryInfFile), this.SourceDirectory, DeviceInformationSet.OemSourceMediaType.SPOST_PATH, DeviceInformationSet.OemCopyStyle.Default, null, 0, IntPtr.Zero, null))
						throw new LastWin32ErrorException("Cannot update driver for the device.");
				}
				else
					this.PrepareAndCopyDriverToDriverCache(deviceEntry.Device.HardwareID, deviceEntry.Device.UserFriendlyName, parentWindow);

				//SetupCopyOEMInf does not fail if the OEM driver is already installed for the device, but UpdateDriverForPlugAndPlayDevices does
				DeviceInformationSet.SP_DRVINFO_DATA driverInfo = default(DeviceInformationSet.SP_DRVINFO_DATA);
				bool driverReady = false;

				//Wait up to 30 seconds for Windows recompatibility check to finish
				var started = DateTime.Now;
				string preferredMfgName;
				// A fixed driver can declare its own provider name. Template drivers use
				// ManufacturerName, which the primary INF received as $$PROVIDER_NAME$$.
				if (FixedDriver != null && FixedDriver.ManufacturerName != null)
					preferredMfgName = FixedDriver.ManufacturerName;
				else
					preferredMfgName = this.ManufacturerName;

				while ((DateTime.Now - started).TotalSeconds < 30)
				{
					// All entries are checked, so if several match, the last one found is
					// installed.
					foreach (var compatibleDriver in devSet.GetCompatibleDrivers(deviceInfo))
					{
						if (compatibleDriver.ProviderName == preferredMfgName)
						{
							driverInfo = compatibleDriver;
							driverReady = true;
						}
                    }
					if (driverReady)
						break;

					//The enumeration API does not see changes that happen after it was first created (e.g. new compatible drivers added to the cache), so we need to recreate it.
					Application.DoEvents();
					System.Threading.Thread.Sleep(100);
					devSet.Dispose();
					devSet = new DeviceInformationSet();
                    deviceInfo = devSet.TryLookupDeviceById(deviceId);
					if (deviceInfo == null)
						throw new Exception($"Cannot find {deviceId}. Please unplug the device and plug it back.");
				}

				// Reached only after 30 seconds pass without a match from the expected provider.
				if (!driverReady)
					throw new Exception($"The driver did not become available for {deviceId}.");

				devSet.InstallSpecificDriverForDevice(deviceInfo, driverInfo, parentWindow);
			}
			finally
			{
				// Disposes whichever set is current, since the polling loop may have replaced the
				// original one.
				devSet.Dispose();
			}
		}
	}
}

/*
 * Matches USB identities registered by debug methods against the devices and serial ports present
 * on the machine. Registrations arrive through the Add methods. A VID of "$CLASS" with PID "CDC"
 * goes into a list that is tried against every serial port, and anything else is grouped by VID,
 * ignoring case. FindInstances then scans all devices under a lock on that dictionary, walks
 * composite-interface IDs up to the physical device to get a serial number, and drops duplicate
 * entries for the same physical device and debug method.
 */
using BSPEngine;
using MeldeTia.Tools;
using ZalmeZa.Commands;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using UsbDriverTool;

class UsbDeviceLocator
{
	Dictionary<string, List<InterfaceBinding>> _devicesByVID = new Dictionary<string, List<InterfaceBinding>>(StringComparer.InvariantCultureIgnoreCase);

	/// <summary>
	/// True only when nothing was registered, in which case FindInstances returns an empty list.
	/// </summary>
	public bool IsEmpty => _devicesByVID.Count == 0 && _cdcInterfaces.Count == 0;
	public void AddMethodInterfaces(LoadedBSP.LoadedDebugMethod method, object context)
	{
		foreach (var iface in method.Method.SupportedInterfaces.EnsureNotNull())
			foreach (var identity in iface.Identities.EnsureNotNull())
				AddInterface(identity, iface, context, method.Method.ID);
	}

	List<InterfaceBinding> _cdcInterfaces = new List<InterfaceBinding>();

	public void AddInterface(ProgrammingInterface iface, object ctx, string debugMethodID)
	{
		foreach (var identity in iface.Identities.EnsureNotNull())
			AddInterface(identity, iface, ctx, debugMethodID);
	}

	public void AddSummaryInterfaces(DebugMethodSummary method, object context)
	{
		foreach (var iface in method.SupportedInterfaces.EnsureNotNull())
			foreach (var identity in iface.Identities.EnsureNotNull())
				AddInterface(identity, iface, context, method.ID);
	}

	private void AddInterface(UsbIdentity usbIdentity, ProgrammingInterface iface, object context, string debugMethodID)
	{
		if (usbIdentity.VID == "$CLASS" && usbIdentity.PID == "CDC")
			_cdcInterfaces.Add(new InterfaceBinding { Identity = usbIdentity, Interface = iface, Context = context, MethodId = debugMethodID });
		else
			_devicesByVID.GetOrInsertNew(usbIdentity.VID ?? "").Add(new InterfaceBinding { Identity = usbIdentity, Interface = iface, Context = context, MethodId = debugMethodID });
	}

	public List<KnownInterfaceInstance> FindInstances(bool extractSingleMatch = false, bool trace = false)
	{
		var result = new List<DiscoveredInstance>();

		if (trace)
			Diagnostics2.Log.Info("Discovering USB devices...");

		lock (_devicesByVID)
		{
			KnownInterfaceInstance instance;

			using (var deviceEnumerator = new DeviceInformationSet())
			{
				foreach (var device in deviceEnumerator.GetAllDevices())
				{
					var byDebugMethodID = new HashSet<string>();
					var nativeUsbDevice = new USBDeviceReference(device.UserFriendlyName, device.HardwareID, device.DeviceID);
					// Devices without a vendor ID are looked up under "?". The dictionary only
					// narrows the candidates, so VID and PID are still compared below.
					foreach (var devInterface in _devicesByVID.GetOrDefault(nativeUsbDevice.VendorID ?? "?").EnsureNotNull())
					{
						// The key is interface ID plus method ID, so one device yields at most one
						// entry per interface and method. Without extractSingleMatch the loop
						// stops after the first match, which gives one entry per device.
						string dedupKey = devInterface.Interface.ID + "@" + devInterface.MethodId;
						if (byDebugMethodID.Contains(dedupKey))
							continue;

						var usbIdentity = devInterface.Identity;
						if (!string.Equals(nativeUsbDevice.VendorID, usbIdentity.VID, StringComparison.InvariantCultureIgnoreCase) || !string.Equals(nativeUsbDevice.ProductID, usbIdentity.PID, StringComparison.InvariantCultureIgnoreCase))
							continue;
						// A registration that names an interface matches only that exact interface
						// of a composite device; an empty one matches any interface.
						if (!string.IsNullOrEmpty(usbIdentity.Interface) && !String.Equals(usbIdentity.Interface, nativeUsbDevice.Interface))
							continue;

						var serialContainerID = nativeUsbDevice.InstanceID;
						// Interface nodes of composite devices carry "&MI_" in their ID, so
						// parents are followed up to the physical device. Its last path segment
						// becomes the serial number: USB\VID_1234&PID_5678\ABC123 gives ABC123. A
						// backslash at index 0, or none at all, leaves the serial number unset.
						while (serialContainerID?.Contains("&MI_") == true)
						{
							var parent = DeviceInformationSet.LocateParentDevice(serialContainerID);
							if (trace)
								Diagnostics2.Log.Info($"Located parent device {serialContainerID} => {parent}");
							serialContainerID = parent;
						}

						int pos = serialContainerID?.LastIndexOf('\\') ?? -1;
						if (pos > 0)
							nativeUsbDevice.SerialNumber = serialContainerID.Substring(pos + 1);

						KnownInterfaceInstance bspDevice = new KnownInterfaceInstance
						{
							Device = nativeUsbDevice,
							Interface = devInterface.Interface,
							Context = devInterface.Context
						};

						result.Add(new DiscoveredInstance(bspDevice) { PhysicalInstanceID = serialContainerID, Identity = usbIdentity, MethodId = devInterface.MethodId });
						byDebugMethodID.Add(dedupKey);
						if (!extractSingleMatch)
							break;
					}
				}
			}

			if (_cdcInterfaces.Count > 0)
			{
				// CDC registrations are not matched by VID or PID. Each serial port is paired with
				// every CDC binding, or only with the first one when extractSingleMatch is false.
				// An exception on one port skips the rest of that port, and the scan moves on.
				foreach (var serialPort in SerialConnection.LoadProfiles())
				{
					try
					{
						var serialNumber = ParseSerialNumber(serialPort.InstanceID);

						foreach (var devInterface in _cdcInterfaces)
						{
							instance = new KnownInterfaceInstance
							{
								Device = new USBDeviceReference(serialPort.Description, null, serialPort.InstanceID) { SerialNumber = serialNumber },
								Interface = devInterface.Interface,
								Context = devInterface.Context,
								COMPortNumber = ParseSerialName(serialPort.Port),
							};
							result.Add(new DiscoveredInstance(instance));
							if (!extractSingleMatch)
								break;
						}
					}
					catch
					{
					}
				}
			}
		}

		if (trace)
		{
			Diagnostics2.Log.Info(string.Format("Found {0} USB device instances:", result.Count));
			foreach (var d in result)
			{
				Diagnostics2.Log.Info(d.Instance.Device.InstanceID ?? "");
				Diagnostics2.Log.Info($"\tSubjectToDuplicateElimination = {d.SubjectToDuplicateElimination}");
				Diagnostics2.Log.Info($"\tPhysicalInstanceID = {d.PhysicalInstanceID}");
			}
		}

		// Only groups of two or more eligible entries with the same physical ID and method are
		// thinned out. The entry whose native device has no interface is kept and the others are
		// marked as duplicates; if no entry qualifies, all of them stay.
		foreach (var group in result.Where(d => d.SubjectToDuplicateElimination).GroupBy(d => d.DedupKey))
		{
			if (group.Count() >= 2)
			{
				var representative = group.FirstOrDefault(d => d.Instance.Device.Interface == null);
				if (representative != null)
				{
					foreach (var d in group)
						if (d != representative)
							d.IsDuplicate = true;
				}
			}
		}

		return result.Where(d => !d.IsDuplicate).Select(d => d.Instance).ToList();
	}

	/// <summary>
	/// Turns a port name such as "COM7" into 7; null, any other prefix or a non-numeric tail gives
	/// null.
	/// </summary>
	private static int? ParseSerialName(string str)
	{
		if (str != null)
			if (str .StartsWith("COM"))
				if (int.TryParse(str.Substring(3), out int rs))
					return rs;

		return null;
	}

	/// <summary>
	/// Collects the serial numbers of every present device, using the same parent walk as
	/// FindInstances but with no registration filter. It adds those parsed from serial port
	/// instance IDs, skipping any port whose parsing throws.
	/// </summary>
	public static HashSet<string> GetSerialNumbers()
	{
		HashSet<string> result = new HashSet<string>();

		using (var deviceEnumerator = new DeviceInformationSet())
		{
			foreach (var device in deviceEnumerator.GetAllDevices())
			{
				var nativeUsbDevice = new USBDeviceReference(device.UserFriendlyName, device.HardwareID, device.DeviceID);
				var serialContainerID = nativeUsbDevice.InstanceID;
				while (serialContainerID?.Contains("&MI_") == true)
					serialContainerID = DeviceInformationSet.LocateParentDevice(serialContainerID);


				int pos = serialContainerID?.LastIndexOf('\\') ?? -1;
				if (pos > 0)
					nativeUsbDevice.SerialNumber = serialContainerID.Substring(pos + 1);

				if (nativeUsbDevice.SerialNumber != null)
					result.Add(nativeUsbDevice.SerialNumber);
			}
		}

		foreach (var serialPort in SerialConnection.LoadProfiles())
		{
			try
			{
				var sn = ParseSerialNumber(serialPort.InstanceID);
				if(sn != null)
					result.Add(sn);
			}
			catch
			{
			}
		}
		return result;
	}

	public static string ParseSerialNumber(string portInstance)
	{
		return ZalmeZa.Terminal.LowLevel.UsbInstanceId.GetSerialNumber(portInstance);
	}

	/// <summary>
	/// One match found by FindInstances, carrying the data needed for duplicate elimination
	/// alongside the instance that is finally returned.
	/// </summary>
	class DiscoveredInstance
	{
		internal KnownInterfaceInstance Instance;
		public bool IsDuplicate;
		public string PhysicalInstanceID;
		public UsbIdentity Identity;
		public string MethodId;

		public string DedupKey => PhysicalInstanceID + ":" + MethodId;
		
		public override string ToString()
		{
			return PhysicalInstanceID;
		}

		public DiscoveredInstance(KnownInterfaceInstance instance)
		{
			Instance = instance;
		}

		/// <summary>
		/// CDC entries have no PhysicalInstanceID and no Identity, so the ID check must stay ahead
		/// of the Identity check; otherwise reading Identity.Interface would fail.
		/// </summary>
		public bool SubjectToDuplicateElimination
		{
			get
			{
				if (Instance.Device.SerialNumber.IsNullOrEmpty())
					return false;

				if (PhysicalInstanceID.IsNullOrEmpty())
					return false;

				//Only the Interface-based entries are tied to a device interface. The interface is usually locked by a driver (e.g. WinUSB), 
				//so we have a chance of picking the device that we can actually use.
				if (!Identity.Interface.IsNullOrEmpty())
					return false;

				return true;
			}
		}
	}

	/// <summary>
	/// Ties a registered USB identity to the interface, caller context and debug method ID it came
	/// from.
	/// </summary>
	struct InterfaceBinding
	{
		public UsbIdentity Identity;
		public ProgrammingInterface Interface;
		public object Context;
		public string MethodId;
	}
}

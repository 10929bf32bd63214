using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace UsbDriverTool
{
	/// <summary>
	/// The devices present on this machine, read through the system's device setup API: the set is
	/// opened once and closed on Dispose; each device comes with its name, first hardware ID and
	/// device instance ID.
	/// </summary>
	public class DeviceInformationSet : IDisposable
	{
		public class DeviceInfo
		{
			public string UserFriendlyName;
			public string HardwareID;
			public string DeviceID;

			public override string ToString() => UserFriendlyName ?? DeviceID;
		}

		const int DIGCF_PRESENT = 0x02;
		const int DIGCF_ALLCLASSES = 0x04;
		const int SPDRP_DEVICEDESC = 0x00;
		const int SPDRP_HARDWAREID = 0x01;
		const int SPDRP_FRIENDLYNAME = 0x0C;
		const int CR_SUCCESS = 0;
		static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

		[StructLayout(LayoutKind.Sequential)]
		struct SP_DEVINFO_DATA
		{
			public int cbSize;
			public Guid ClassGuid;
			public int DevInst;
			public IntPtr Reserved;
		}

		[DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		static extern IntPtr SetupDiGetClassDevs(IntPtr classGuid, string enumerator, IntPtr hwndParent, int flags);

		[DllImport("setupapi.dll", SetLastError = true)]
		static extern bool SetupDiEnumDeviceInfo(IntPtr deviceInfoSet, int memberIndex, ref SP_DEVINFO_DATA deviceInfoData);

		[DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		static extern bool SetupDiGetDeviceRegistryProperty(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData, int property, out int propertyRegDataType, byte[] propertyBuffer, int propertyBufferSize, out int requiredSize);

		[DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		static extern bool SetupDiGetDeviceInstanceId(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData, StringBuilder deviceInstanceId, int deviceInstanceIdSize, out int requiredSize);

		[DllImport("setupapi.dll", SetLastError = true)]
		static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);

		[DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
		static extern int CM_Locate_DevNode(out int devInst, string deviceID, int flags);

		[DllImport("cfgmgr32.dll")]
		static extern int CM_Get_Parent(out int parentDevInst, int devInst, int flags);

		[DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
		static extern int CM_Get_Device_ID(int devInst, StringBuilder buffer, int bufferLen, int flags);

		IntPtr _Handle;

		public DeviceInformationSet()
		{
			_Handle = SetupDiGetClassDevs(IntPtr.Zero, null, IntPtr.Zero, DIGCF_PRESENT | DIGCF_ALLCLASSES);
			if (_Handle == INVALID_HANDLE_VALUE)
				throw new System.ComponentModel.Win32Exception();
		}

		public IEnumerable<DeviceInfo> GetAllDevices()
		{
			for (int i = 0; ; i++)
			{
				var data = new SP_DEVINFO_DATA { cbSize = Marshal.SizeOf(typeof(SP_DEVINFO_DATA)) };
				if (!SetupDiEnumDeviceInfo(_Handle, i, ref data))
					yield break;

				var id = new StringBuilder(1024);
				SetupDiGetDeviceInstanceId(_Handle, ref data, id, id.Capacity, out _);

				yield return new DeviceInfo
				{
					UserFriendlyName = ReadStringProperty(ref data, SPDRP_FRIENDLYNAME) ?? ReadStringProperty(ref data, SPDRP_DEVICEDESC),
					HardwareID = ReadStringProperty(ref data, SPDRP_HARDWAREID),
					DeviceID = id.ToString(),
				};
			}
		}

		/// <summary>
		/// Reads a text property of a device; for a list (the hardware IDs) the first entry.
		/// </summary>
		string ReadStringProperty(ref SP_DEVINFO_DATA data, int property)
		{
			var buffer = new byte[2048];
			if (!SetupDiGetDeviceRegistryProperty(_Handle, ref data, property, out _, buffer, buffer.Length, out int size))
				return null;
			string text = Encoding.Unicode.GetString(buffer, 0, size);
			int end = text.IndexOf('\0');
			return end >= 0 ? text.Substring(0, end) : text;
		}

		/// <summary>
		/// The instance ID of the device that the given device hangs off (the composite device of
		/// one of its functions); null when it is not present or has none.
		/// </summary>
		public static string LocateParentDevice(string deviceID)
		{
			if (CM_Locate_DevNode(out int devInst, deviceID, 0) != CR_SUCCESS)
				return null;
			if (CM_Get_Parent(out int parent, devInst, 0) != CR_SUCCESS)
				return null;
			var buffer = new StringBuilder(1024);
			if (CM_Get_Device_ID(parent, buffer, buffer.Capacity, 0) != CR_SUCCESS)
				return null;
			return buffer.ToString();
		}

		public void Dispose()
		{
			if (_Handle != IntPtr.Zero && _Handle != INVALID_HANDLE_VALUE)
				SetupDiDestroyDeviceInfoList(_Handle);
			_Handle = IntPtr.Zero;
		}
	}
}

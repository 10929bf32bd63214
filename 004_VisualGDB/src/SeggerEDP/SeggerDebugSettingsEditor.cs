using System;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using BSPEngine;
using Dravidor.GUI.WPF.FilesAndLists;

namespace SeggerEDP
{
	/// <summary>
	/// The view model of the J-Link settings screen: edits one SeggerDebugSettings object in place and
	/// checks it before the host saves it. A probe found on this computer is selected by its serial
	/// number; the device defaults to the configured MCU's ID.
	/// </summary>
	public class SeggerDebugSettingsEditor : ObservableBase
	{
		readonly IBSPConfiguratorHost _Host;
		readonly string _DefaultDevice;
		readonly string _MethodDirectory;

		public SeggerDebugSettings Settings { get; }

		public SeggerDebugSettingsEditor(IBSPConfiguratorHost host, SeggerDebugSettings settings, KnownInterfaceInstance probe, string defaultDevice, string methodDirectory)
		{
			_Host = host;
			Settings = settings;
			_DefaultDevice = defaultDevice;
			_MethodDirectory = methodDirectory;
			if (string.IsNullOrEmpty(settings.Device))
				settings.Device = defaultDevice;
			if (!string.IsNullOrEmpty(probe?.Device?.SerialNumber))
			{
				settings.Connection = ConnectionMode.USBSpecific;
				settings.ProbeAddress = probe.Device.SerialNumber;
			}
		}

		public string JLinkDirectory
		{
			get => Settings.JLinkDirectory;
			set { Settings.JLinkDirectory = value; OnPropertyChanged(); }
		}

		public string Device
		{
			get => Settings.Device;
			set { Settings.Device = value; OnPropertyChanged(); }
		}

		public ConnectionMode Connection
		{
			get => Settings.Connection;
			set { Settings.Connection = value; OnPropertyChanged(); }
		}

		public string ProbeAddress
		{
			get => Settings.ProbeAddress;
			set { Settings.ProbeAddress = value; OnPropertyChanged(); }
		}

		public bool ResetAfterProgramming
		{
			get => Settings.ResetAfterProgramming;
			set { Settings.ResetAfterProgramming = value; OnPropertyChanged(); }
		}

		/// <summary>
		/// Null when the settings can be saved; otherwise the message to show.
		/// </summary>
		public string ValidateSettings()
		{
			if (string.IsNullOrEmpty(JLinkDirectory) || !Directory.Exists(JLinkDirectory))
				return "Please specify the folder where the J-Link software is installed.";
			if (string.IsNullOrEmpty(Device))
				return "Please specify the target device.";
			if (Connection != ConnectionMode.USBAuto && string.IsNullOrEmpty(ProbeAddress))
				return Connection == ConnectionMode.Remote ? "Please specify the address of the J-Link probe." : "Please specify the serial number of the J-Link probe.";
			return null;
		}

		/// <summary>
		/// Lets the user pick the J-Link software folder; a cancelled picker keeps the current one.
		/// </summary>
		public void Browse(Window owner)
		{
			try
			{
				var handle = owner == null ? IntPtr.Zero : new WindowInteropHelper(owner).Handle;
				string dir = OpenFolderDialogWrapper.BrowseForFolder(handle, "Locate the J-Link software", JLinkDirectory ?? _MethodDirectory);
				if (dir != null)
					JLinkDirectory = dir;
			}
			catch (Exception ex)
			{
				_Host.ReportException(ex);
			}
		}

		public void ResetDeviceToDefault()
		{
			Device = _DefaultDevice;
		}

		/// <summary>
		/// The device name is typed, not picked from a list loaded from the probe software, so no load
		/// runs that the Cancel link could stop.
		/// </summary>
		public void CancelDeviceListLoad()
		{
		}
	}
}

namespace SeggerEDP
{
	/// <summary>
	/// The saved settings of the J-Link debug method: the J-Link software folder, the target device
	/// name given to the J-Link GDB server, how the probe is reached and whether the target is reset
	/// after programming. The host saves it as one of SeggerDebugController.SettingsObjectTypes.
	/// </summary>
	public class SeggerDebugSettings
	{
		public string JLinkDirectory;
		public string Device;
		public ConnectionMode Connection;
		/// <summary>
		/// The probe's serial number (USBSpecific) or host name (Remote); not used with USBAuto.
		/// </summary>
		public string ProbeAddress;
		public bool ResetAfterProgramming;

		/// <summary>
		/// A new object on each read, so that an editor never changes the defaults of the next one.
		/// </summary>
		public static SeggerDebugSettings DefaultSettings => new SeggerDebugSettings();
	}
}

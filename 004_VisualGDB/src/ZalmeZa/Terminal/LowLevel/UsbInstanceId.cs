namespace ZalmeZa.Terminal.LowLevel
{
	/// <summary>
	/// Reads a device instance ID such as USB\VID_0483&amp;PID_5740\206A3293: the last part is
	/// the device's serial number, unless the system made it up (it then holds '&amp;', as the IDs
	/// of one function of a composite device do).
	/// </summary>
	public static class UsbInstanceId
	{
		public static string GetSerialNumber(string instanceID)
		{
			int pos = instanceID?.LastIndexOf('\\') ?? -1;
			if (pos <= 0 || pos == instanceID.Length - 1)
				return null;

			var last = instanceID.Substring(pos + 1);
			if (last.Contains("&"))
				return null;

			return last;
		}
	}
}

namespace VisualGDB.Backend.Subsystems.Build
{
	/// <summary>
	/// The tags (names the user gives a debug probe) kept per probe, by the probe's USB serial
	/// number; TagStorageFactory makes the store of this machine.
	/// </summary>
	internal interface IDebugTagStore
	{
		string GetTag(BSPEngine.USBDeviceReference edt);
		void SetTag(BSPEngine.USBDeviceReference edt, string newTag);
	}
}

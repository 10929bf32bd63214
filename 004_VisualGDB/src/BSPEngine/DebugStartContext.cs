namespace BSPEngine
{
	/// <summary>
	/// The start of one debug session, as a debug method's controller receives it.
	/// </summary>
	public class DebugStartContext
	{
		/// <summary>
		/// The IDs of the devices the session targets (DebugSessionLookup.ResolveDevices); empty
		/// when the stub probes the device itself.
		/// </summary>
		public string[] ResolvedDevices;

		public ConfiguredDebugMethod Method;

		/// <summary>
		/// The method's settings, as ConfiguredDebugMethod.LoadConfigurationObject reads them.
		/// </summary>
		public object Configuration;

		/// <summary>
		/// The machine the stub runs on; null when it runs on this one.
		/// </summary>
		public IRemoteHostingContext RemoteContext;
	}
}

public static partial class AppHost
{
	public partial class ConsoleActionRunner
	{
		ConnectionPool _Connections;

		/// <summary>
		/// Made on first use, so a run that never connects anywhere opens no pool.
		/// </summary>
		public ConnectionPool Connections
		{
			get
			{
				lock (this)
				{
					if (_Connections == null)
						_Connections = new ConnectionPool(SshSettingsStore.Default);
					return _Connections;
				}
			}
		}

		RemoteHostServices _Remote;

		/// <summary>
		/// Over the same pool as Connections, made on first use.
		/// </summary>
		public RemoteHostServices Remote
		{
			get
			{
				lock (this)
				{
					if (_Remote == null)
						_Remote = new RemoteHostServices(Connections);
					return _Remote;
				}
			}
		}

		SettingsStores _Stores;

		public SettingsStores Stores
		{
			get
			{
				lock (this)
				{
					if (_Stores == null)
						_Stores = new SettingsStores(Connections.SshSettingsStore);
					return _Stores;
				}
			}
		}
	}
}

public static partial class AppHost
{
	public partial class ConsoleActionRunner
	{
		/// <summary>
		/// The same importer plug-ins as in the GUI hosts.
		/// </summary>
		public ExternalConfiguratorRegistry ExternalConfigurators { get; } = new ExternalConfiguratorRegistry();

		public DebuggingDriverLoader DriverLoader { get; } = new DebuggingDriverLoader();
	}
}

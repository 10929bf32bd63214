public static partial class AppHost
{
	public partial class ConsoleActionRunner
	{
		/// <summary>
		/// A command-line run has no vendor SDK managers of its own.
		/// </summary>
		public IVendorToolsProvider VendorTools => null;
	}
}

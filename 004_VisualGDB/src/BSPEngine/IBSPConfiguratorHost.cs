using System;

namespace BSPEngine
{
	/// <summary>
	/// What a debug method's configurator gets from the window that shows it: the device being
	/// configured and a way to report errors.
	/// </summary>
	public interface IBSPConfiguratorHost
	{
		LoadedBSP.ConfiguredMCU MCU { get; }
		void ReportException(Exception ex);
	}
}

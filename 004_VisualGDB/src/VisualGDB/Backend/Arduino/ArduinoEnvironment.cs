using System.Linq;
using VisualGDB.Backend.Arduino.PackageService;

namespace VisualGDB.Backend.Arduino
{
	/// <summary>
	/// The Arduino settings of the running program and the packages of its package directory,
	/// shared by every Arduino project.
	/// </summary>
	public static class ArduinoEnvironment
	{
		static readonly object s_Lock = new object();
		static ArduinoCore s_Packages;

		public static ArduinoSettings LoadSettings() => AppHost.ActionRunner?.Settings?.Arduino ?? new VisualGDBSettings(true).Arduino;

		/// <summary>
		/// Made on first use for the first package directory of the settings, with its indexes and
		/// installed packages loaded.
		/// </summary>
		public static ArduinoCore Packages
		{
			get
			{
				lock (s_Lock)
				{
					if (s_Packages == null)
					{
						s_Packages = new ArduinoCore(LoadSettings().PackageDirectories?.FirstOrDefault());
						s_Packages.ReloadIndexes(true);
					}
					return s_Packages;
				}
			}
		}
	}
}

/*
 * Lists the property page icons with explicit values from 0 to 40. The IconEnum attribute names
 * the set, passes 32, and sends loading through PropertyPageIconProvider.
 */
using System.Windows.Threading;
using MeldeTia;
using MeldeTia.Settings;
using Dravidor;

namespace VisualGDB.Backend.Subsystems
{
	[IconEnum("Property Pages", 32, CustomLoaderType = typeof(PropertyPageIconProvider))]
	public enum ProjectPropertyPageIcon
	{
		/// <summary>
		/// Every member has an explicit value, so reordering lines keeps each number; None is 0 and
		/// Tree, at 40, is the highest.
		/// </summary>
		None = 0,
		MainIcon = 1,
		Chart = 2,
		BasicBuild = 3,
		AndroidBuild = 4,
		CMake = 5,
		Test = 6,
		Plugin = 7,
		EmbeddedDebug = 8,
		CodeBlock = 9,
		Package = 10,
		DebugSettings = 11,
		Lightbulb = 12,
		PathFolder = 13,
		CustomBuild = 14,
		Arduino = 15,
		SystemSearch = 16,
		Windows6Debug = 17,
		CustomActionSettings = 18,
		WindowsIcon = 19,
		ChipRam = 20,
		AndroidDebug = 21,
		OfficeChartPie = 22,
		Android = 23,
		Terminal = 24,
		SerialPort = 25,
		Linux = 26,
		Espressif = 27,
		ConfigFile = 28,
		Xilinx = 29,
		Record = 30,
		Cypress = 31,
		Nordic = 32,
		RaspberryPi = 33,
		LinuxDebug = 34,
		IntelliSenseDir = 35,
		SyncFolder = 36,
		CustomDebug = 37,
		DebugShortcuts = 38,
		UserVariables = 39,
		/// <summary>
		/// A new icon would take 41 unless an existing number is reused.
		/// </summary>
		Tree = 40
	}
}

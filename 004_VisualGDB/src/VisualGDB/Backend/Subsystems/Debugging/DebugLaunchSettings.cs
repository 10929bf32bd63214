/*
 * Defines three debug launch choice sets, each member labelled with DisplayText: how startup
 * debugging is worked around, where the FLASH patcher goes in RAM, and whether semihosting is on,
 * off or asked about on first use.
 */
using System.Xml.Serialization;
using Dravidor;
using MeldeTia.Settings;
using GardaTec;
using BSPEngine;
using System.Windows;
using System.Diagnostics.CodeAnalysis;
using ZalmeZa.GUI;
using VirtualMachineController;
using Microsoft.Win32;
using MeldeTia;
using System.Xaml;
using System.Windows.Controls;

namespace VisualGDB.Backend.Subsystems.Debugging
{
	public enum StartupDebuggingWorkaroundMode
	{
		[DisplayText("Hardcoded breakpoint instruction")]
		FixedBreakpoint,
		[DisplayText("Software breakpoint in wait function")]
		SoftBreakpoint,
		[DisplayText("Hardware breakpoint in wait function")]
		HardBreakopint,
		/// <summary>
		/// The only member that relies on timing rather than on a breakpoint.
		/// </summary>
		[DisplayText("Timed break-in")]
		TimedBreakIn
	}

	public enum FLASHPatcherPlacement
	{
		[DisplayText("End of RAM")]
		EndOfRAM,
		[DisplayText("Beginning of RAM")]
		StartOfRAM,
		/// <summary>
		/// Shown as Fixed address; the address value is not part of this enum.
		/// </summary>
		[DisplayText("Fixed address")]
		Explicit
	}

	public enum SemihostingMode
	{
		[DisplayText("Enabled")]
		Enabled ,
		[DisplayText("Disabled")]
		Disabled,
		/// <summary>
		/// Auto defers the semihosting choice until first use.
		/// </summary>
		[DisplayText("Ask on first use")]
		Auto
	}
}

/*
 * Project types: sync trigger flags, where embedded memory lists come from, extra memory kinds,
 * live watch view modes and timestamped dependency paths.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using MeldeTia;
using VirtualMachineController;
using VirtualMachineController.Interfaces;
using VisualGDB.Backend.Subsystems.Build;
using VisualGDBExtensibility;

namespace VisualGDB.Backend.Subsystems.Project
{
	/// <summary>
	/// Bit flags meant to be combined; for example, ProjectLoad | Debug gives 5, naming both
	/// triggers at once.
	/// </summary>
	[Flags]
	public enum DirectorySyncTriggers
	{
		None = 0,
		ProjectLoad = 1,
		Build = 2,
		Debug = 4,
	}

	public enum EmbeddedMemoryListSource
	{
		DeviceDefinition,
		LinkerScript
	}

	public enum ExtraMemoryType
	{
		Unknown,
		FLASH,
		RAM
	}

	public enum LiveWatchViewMode
	{
		AllGlobals,
		SpecificVariables,
		Custom,
	}

	public struct ProjectDependency
	{
		public string RelativePath;
		public long Timestamp;
	}
}

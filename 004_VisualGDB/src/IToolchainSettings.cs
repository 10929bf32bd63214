/*
 * Read-only access to sysroot-related compiler and linker flags and the selected toolchain.
 */
using System.Collections.Generic;

internal interface IToolchainSettings
{
	IEnumerable<string> AllCompilerAndLinkerFlagsRelatedToSysroot { get; }
	ToolchainInfo SelectedToolchain { get; }
}

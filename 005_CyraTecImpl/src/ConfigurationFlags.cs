using Microsoft.VisualStudio.Shell.Interop;
using ZalmeZa;
using GalleRio;
using GalleRio.CppEngine;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using VisualGDB.WPF.Adornments;
using CompilerFlagChunkForCodeSense = CppProjectEngine.Interfaces.CompilerFlagChunkForCodeSense;
using CompilerFlagsForCodeSense = CppProjectEngine.Interfaces.CompilerFlagsForCodeSense;
using ZalmeZa.Editor.Coordinates;

/// <summary>
/// Flag values can be combined. Internal sits at 0x1000, far above the configuration bits.
/// </summary>
[System.Flags]
internal enum ConfigurationFlags
{
	None = 0,
	Debug = 1,
	Release = 2,
	Trace = 4,
	Internal = 0x1000
}

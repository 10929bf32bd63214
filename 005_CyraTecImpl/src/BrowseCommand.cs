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
/// The ids of the code-browsing commands of the C/C++ editor's context menu that CppFileSession
/// queries and runs (the index browsers: calls, inheritance, overrides, base, data uses).
/// </summary>
internal enum BrowseCommand
{
	Code0 = 0x8000,
	Code1 = 0x8001,
	Code2 = 0x8002,
	/// <summary>
	/// 32771 is 0x8003, which keeps the codes consecutive.
	/// </summary>
	Code3 = 32771,
	Code4 = 0x8004,
	Code5 = 0x8005,
	Code6 = 0x8006,
	Code7 = 0x8007,
	Code8 = 0x8008
}

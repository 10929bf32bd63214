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
/// The Alias members share values with the plain ones. ToString and Enum.GetName may therefore
/// return either name for those values.
/// </summary>
public enum ClassificationTone
{
	Tone0 = 0,
	Tone0Alias = 0,
	Tone1 = 1,
	Tone1Alias = 1,
	Tone2 = 2,
	Tone2Alias = 2,
	Tone3 = 3,
	Tone4 = 4,
	Tone5 = 5,
	Tone6 = 6,
	Tone7 = 7,
	Tone8 = 8,
	Tone9 = 9,
	Tone10 = 0xA,
	Tone11 = 0xB,
	Tone12 = 0xC,
	Tone13 = 0xD,
	Tone14 = 0xE,
	Tone15 = 0xF,
	Tone16 = 0x10,
	Tone17 = 0x11,
	Tone17Alias = 0x11,
	Tone18 = 0x12,
	Tone19 = 0x13,
	Tone20 = 0x14,
	Tone21 = 0x15,
	Tone22 = 0x16,
	Tone23 = 0x17,
	Tone24 = 0x18,
	Tone25 = 0x19,
	Tone26 = 0x1A
}

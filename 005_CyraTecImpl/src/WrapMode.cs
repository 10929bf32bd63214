/*
 * Seven wrap choices numbered 0 to 6 in order, so the later values are not bits either: Line (5)
 * numerically equals Word|Hyphen and Page (6) equals Character|Hyphen, yet each is a single
 * choice, compared with ==.
 */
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
/// Not a flags enum, even though Both (3) numerically equals Word|Character.
/// </summary>
public enum WrapMode
{
	None = 0,
	Word = 1,
	Character = 2,
	Both = 3,
	Hyphen = 4,
	Line = 5,
	Page = 6
}

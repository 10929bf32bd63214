/*
 * Twenty-six keys, Key0 through Key25, with implicit values 0 to 25 in declaration order. Unlike
 * ItemSize, the default value 0 is a named member here, Key0.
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

public enum KeyCode
{
	Key0,
	Key1,
	Key2,
	Key3,
	Key4,
	Key5,
	Key6,
	Key7,
	Key8,
	Key9,
	Key10,
	Key11,
	Key12,
	Key13,
	Key14,
	Key15,
	Key16,
	Key17,
	Key18,
	Key19,
	Key20,
	Key21,
	Key22,
	Key23,
	Key24,
	Key25
}

using Microsoft.VisualStudio.Shell.Interop;
using ZalmeZa;
using GalleRio;
using GalleRio.CppEngine;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using VisualGDB.WPF.Adornments;

/// <summary>
/// Starts at 1, so the default value 0 has no name.
/// </summary>
public enum ItemSize
{
	Small = 1,
	Medium,
	Large,
	Huge,
	Maximum
}

/*
 * Carries three editor settings: whether it is enabled, the tab size and the indent size; a
 * default value is disabled with zero sizes.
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

public struct EditorPreferences
{
	public bool isEnabled;

	public int tabSize;

	public int indentSize;
}

/*
 * Gives icon width, height and padding as integers together with the ImageList that holds the
 * icons, so layout code can read sizes and images from one object.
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

public interface IIconMetrics
{
	int IconWidth
	{
		get;
	}

	int IconHeight
	{
		get;
	}

	int IconPadding
	{
		get;
	}

	System.Windows.Forms.ImageList GetIconList();
}

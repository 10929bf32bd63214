/*
 * Finds smart tags in two ways. One lookup takes a view, a buffer and source coordinates and
 * returns an ISmartTagSession. The other takes a buffer and a span provider and returns an
 * ISmartTagResolver. Each reports the matched span through an out FlatSpan.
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

internal interface ISmartTagLocator
{
	ISmartTagSession FindSmartTag(Microsoft.VisualStudio.TextManager.Interop.IVsTextView view, ITextBuffer buffer, SourceCoordinates position, out FlatSpan span);

	ISmartTagResolver FindSmartTagAt(ITextBuffer buffer, ISmartTagSpanProvider provider, out FlatSpan span);
}

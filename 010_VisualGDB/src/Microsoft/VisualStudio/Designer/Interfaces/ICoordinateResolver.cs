/*
 * Maps SourceCoordinates within an IVsTextView to an ISourceLocation through its single method
 * ResolveCoordinates.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

internal interface ICoordinateResolver
{
	ISourceLocation ResolveCoordinates(Microsoft.VisualStudio.TextManager.Interop.IVsTextView a, ZalmeZa.Editor.Coordinates.SourceCoordinates b);
}

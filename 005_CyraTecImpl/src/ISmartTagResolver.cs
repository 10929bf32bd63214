/*
 * A smart tag that can be resolved against a buffer, combining the host and universal smart tag
 * roles with disposal.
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

internal interface ISmartTagResolver : ISmartTagHost, IUniversalSmartTag, System.IDisposable
{
	/// <summary>
	/// Returns the state and, through out parameters, the span and a changed flag; C# requires
	/// every out value to be set before the call returns.
	/// </summary>
	SmartTagState Resolve(ITextBuffer buffer, ISmartTagSpanProvider provider, out SmartTagSpan span, out bool changed);
}

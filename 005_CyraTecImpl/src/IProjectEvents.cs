/*
 * Exposes project and solution notifications as plain Action events; handlers attach with += and
 * detach with -=.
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

public interface IProjectEvents
{
	/// <summary>
	/// Handlers receive the project hierarchy and a bool flag; ProjectUnloaded uses the same
	/// signature.
	/// </summary>
	event Action<Microsoft.VisualStudio.Shell.Interop.IVsHierarchy, bool> ProjectLoaded;

	event Action<Microsoft.VisualStudio.Shell.Interop.IVsHierarchy, bool> ProjectUnloaded;

	event Action SolutionClosed;

	event Action Idle;
}

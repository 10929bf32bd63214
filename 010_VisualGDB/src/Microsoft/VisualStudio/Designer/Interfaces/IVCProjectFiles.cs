/*
 * Exposes a VC project's files and the VCProject itself. EnumerateFiles returns an IDisposable
 * that the caller owns and should dispose.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

internal interface IVCProjectFiles : IProjectItem, IProjectBase
{
	System.Collections.Generic.IEnumerable<Microsoft.VisualStudio.VCProjectEngine.VCFile> Files { get; }
	Microsoft.VisualStudio.VCProjectEngine.VCProject Project { get; }
	IDisposable EnumerateFiles();
}

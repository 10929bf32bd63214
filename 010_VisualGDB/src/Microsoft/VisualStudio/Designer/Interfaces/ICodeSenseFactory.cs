/*
 * Builds an ICodeSenseSettings from a project context, a profile source and a CodeSense profile.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

internal interface ICodeSenseFactory
{
	ICodeSenseSettings Create(IProjectContext a, IProfileSource c, CppProjectEngine.Interfaces.CodeSenseProfile b);
}

/*
 * Flag enum naming four tool roles, one bit each, combinable.
 */
using System;

namespace BSPEngine.Eclipse
{
	[Flags]
	public enum EclipseTool
	{
		None,
		CCompiler   = (1 << 0),
		CPPCompiler = (1 << 1),
		CLinker     = (1 << 2),
		CPPLinker   = (1 << 3)
	}
}

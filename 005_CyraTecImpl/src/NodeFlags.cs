using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;
using ZalmeZa;

internal struct NodeFlags
{
	public n13 Kind;
	public bool IsConstructorFlag;
	public bool IsStaticFlag;

	public NodeFlags(SourceSpanInfo info)
	{
		// Bits 0-5 carry the kind, bit 6 the static flag and bit 7 the constructor flag. For
		// example 0xC5 gives kind 5 with both flags set.
		Kind = (n13)(int)(info.stamp & 63u);
		IsConstructorFlag = (info.stamp & 128u) != 0u;
		IsStaticFlag = (info.stamp & 64u) != 0u;
	}
}
